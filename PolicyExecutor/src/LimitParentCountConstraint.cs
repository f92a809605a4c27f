/*
 * Builds a Windows Workflow validation constraint that limits how deeply certain control-flow
 * activities can nest around an activity. For the element being validated, it walks the parent
 * chain and counts ancestors whose DisplayName is in a fixed list and whose type lives in the
 * PolicyExecutor namespace. If that count goes above four, the shared result flag is cleared and
 * AssertValidation reports an error against the element's DisplayName. The constraint is assembled
 * out of activities (Sequence, ForEach, If, Assign), not plain code. Its variables therefore exist
 * only while a single validation pass runs.
 */
using System.Activities;
using System.Activities.Statements;
using System.Collections.Generic;
using System.Linq;
using System.Activities.Validation;
using System.Activities.Expressions;
using System.Linq.Expressions;

namespace PolicyExecutor
{
    /// <summary>
    /// This constraint checks the activities that we are limiting nesting to. It checks all 
    /// activities that are currently in the designer and allows the allowed number and displays
    /// a red exclaimation mark (error) next to the activities that exceed the limit.
    /// </summary>
    public static class LimitParentCountConstraint
    {

        /// <summary>
        /// Maximum nesting depth, four. The count check inside the constraint compares against the
        /// same number.
        /// </summary>
        public const int NESTING_LIMIT = 4;

        /// <summary>
        /// Returns a new Constraint&lt;Activity&gt; on each call. The list and variables below are
        /// captured by that instance only.
        /// </summary>
        public static System.Activities.Validation.Constraint GetConstraint()
        {
            // Create a list of the activities that we are limiting the nesting of 
            List<string> prohibitedParentTypes = new List<string>() {
                "If",
                "Else",
                "Each",
                "If/Else",
                "ForEach"
            };

            // Starts as true, so an element with no qualifying ancestors passes. Nothing sets it
            // back to true after it turns false.
            Variable<bool> result = new Variable<bool>("result", true);
            // Counts the matching ancestors of the element during one validation pass and starts
            // at zero.
            Variable<int> count = new Variable<int>("count", 0);
            // element is the activity being validated, and validationContext is supplied by the
            // validation runtime.
            DelegateInArgument<Activity> element = new DelegateInArgument<Activity>();
            DelegateInArgument<System.Activities.Validation.ValidationContext> validationContext = new DelegateInArgument<System.Activities.Validation.ValidationContext>();
            // child holds each ancestor in turn as the ForEach walks the parent chain.
            DelegateInArgument<Activity> child = new DelegateInArgument<Activity>();
            
            Constraint singleParentConstraint = new Constraint<Activity>
            {
                Body = new ActivityAction<Activity, System.Activities.Validation.ValidationContext>
                {
                    Argument1 = element,
                    Argument2 = validationContext,
                    Handler = new Sequence
                    {
                        Variables =
                        {
                            result,
                            count
                        },
                        Activities =
                         {
                             new ForEach<Activity>
                             {
                                 // GetParentChain yields the ancestors of the element under
                                 // validation, going outward through its containers.
                                 Values = new GetParentChain
                                     {
                                         ValidationContext = validationContext
                                     },
                                 Body = new ActivityAction<Activity>()
                                 {
                                     Argument = child,
                                     Handler = new Sequence
                                     {
                                         Activities =
                                         {
                                             //---------------------------------------------------------------
                                             // If child is a prohibited type, check whether child is happens to be part of the PolicyExecutor
                                             // namespace. This is how I filter out internal automatically generated WF types, which
                                             // are not considered.
                                             //---------------------------------------------------------------
                                             new If
                                             {
                                                 // The match is on DisplayName text and not on type,
                                                 // so an activity whose display name is changed stops
                                                 // counting. Such an activity is counted only if its
                                                 // type's namespace is exactly PolicyExecutor.
                                                 // Example: an element inside five nested
                                                 // PolicyExecutor activities shown as If reaches
                                                 // count 5 on the fifth ancestor. Since 5 > 4, result
                                                 // becomes false and the assertion fails. With four
                                                 // nested, count stops at 4 and the element passes.
                                                 Condition = new InArgument<bool>(
                                                                ac => prohibitedParentTypes.Contains(child.Get(ac).DisplayName)),
                                                 Then =
                                                     new If
                                                        {
                                                            Condition = 
                                                                new InArgument<bool>(
                                                                ac => child.Get(ac).GetType().Namespace.Equals("PolicyExecutor")),
                                                            Then =
                                                                new Assign<int>
                                                                {
                                                                    To = count,
                                                                    Value = new InArgument<int>(ac => count.Get(ac) + 1)
                                                                }
                                                        }
                                             },
                                             new If
                                             {
                                                 Condition = new InArgument<bool>(ac => count.Get(ac) > 4),
                                                 Then =
                                                     new Assign<bool>
                                                     {
                                                         To = result,
                                                         Value = false
                                                     }
                                             }
                                         }
                                     }
                                 }
                             },
                             new AssertValidation
                             {
                                 Assertion = result,
                                 Message = "Object nesting level exceeded.",
                                 PropertyName = new InArgument<string>(env => element.Get(env).DisplayName)
                             }
                         }
                    }
                }
            };

            return singleParentConstraint;
        }

    }
}
