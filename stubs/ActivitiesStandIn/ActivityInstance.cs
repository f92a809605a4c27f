// Stand-in for the WF4 runtime (System.Activities.ActivityInstance): one execution of an activity,
// with the locations of its arguments and variables.
using System.Collections.Generic;

namespace System.Activities
{
    /// <summary>
    /// Holds one run of an activity. Initialize stacks a public scope on the declaring scope and an
    /// implementation scope on that. It gives each runtime argument a location, filled from a root
    /// input of its name, from its evaluated In expression, or by pointing at the location its Out
    /// or InOut expression names, and then declares the variables. Parent and State decide
    /// IsInLiveScope, and GetOutputs reads back each non-In argument by name.
    /// </summary>
    public sealed class ActivityInstance
    {
        internal readonly ActivityInstance Parent;
        internal readonly LocationEnvironment DeclaringEnvironment;
        internal readonly CompletionCallback OnCompleted;
        internal readonly FaultCallback OnFaulted;
        internal readonly Dictionary<Argument, Location> ArgumentLocations = new Dictionary<Argument, Location>();
        internal readonly Dictionary<RuntimeArgument, Location> RuntimeArgumentLocations = new Dictionary<RuntimeArgument, Location>();
        internal LocationEnvironment PublicEnvironment;
        internal LocationEnvironment ImplementationEnvironment;
        internal int ChildCount;

        internal ActivityInstance(Activity activity, string id, ActivityInstance parent, LocationEnvironment declaringEnvironment, CompletionCallback onCompleted, FaultCallback onFaulted)
        {
            Activity = activity;
            Id = id;
            Parent = parent;
            DeclaringEnvironment = declaringEnvironment;
            OnCompleted = onCompleted;
            OnFaulted = onFaulted;
            State = ActivityInstanceState.Executing;
        }

        /// <summary>
        /// Activity, Id and State are internal in this stub, while the public
        /// System.Activities.ActivityInstance exposes them as public getters.
        /// </summary>
        internal Activity Activity { get; private set; }

        internal string Id { get; private set; }

        internal ActivityInstanceState State { get; set; }

        /// <summary>
        /// True while every enclosing instance still runs; children of a faulted or canceled
        /// instance are dropped.
        /// </summary>
        internal bool IsInLiveScope
        {
            get
            {
                for (ActivityInstance parent = Parent; parent != null; parent = parent.Parent)
                {
                    if (parent.State != ActivityInstanceState.Executing)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Builds the scopes of the instance: an In argument takes the root input of its name, else
        /// the value of its expression in the declaring scope; Out and InOut arguments write through
        /// to the location their expression names; variables start with their Default.
        /// </summary>
        internal void Initialize(WorkflowExecutor executor, IDictionary<string, object> inputs)
        {
            PublicEnvironment = new LocationEnvironment(DeclaringEnvironment);
            ImplementationEnvironment = new LocationEnvironment(PublicEnvironment);
            ActivityContext declaringContext = new ActivityContext(executor, null, DeclaringEnvironment);

            foreach (RuntimeArgument runtimeArgument in Activity.RuntimeArguments)
            {
                Location location = Location.Create(runtimeArgument.Type);
                Argument bound = runtimeArgument.BoundArgument;
                object input;
                if (inputs != null && runtimeArgument.Direction != ArgumentDirection.Out && inputs.TryGetValue(runtimeArgument.Name, out input))
                {
                    location.Value = ValueConverter.Convert(input, runtimeArgument.Type);
                }
                else if (bound != null && bound.Expression != null)
                {
                    if (runtimeArgument.Direction == ArgumentDirection.In)
                    {
                        location.Value = ValueConverter.Convert(declaringContext.Evaluate(bound.Expression), runtimeArgument.Type);
                    }
                    else
                    {
                        ILocationExpression reference = bound.Expression as ILocationExpression;
                        if (reference == null)
                        {
                            throw new InvalidOperationException("The " + runtimeArgument.Direction + " argument '" + runtimeArgument.Name + "' of '" + Activity.DisplayName + "' is not bound to a variable or reference expression.");
                        }
                        location = new ReferenceLocation(runtimeArgument.Type, reference.GetLocation(declaringContext), runtimeArgument.Direction == ArgumentDirection.InOut);
                    }
                }
                RuntimeArgumentLocations[runtimeArgument] = location;
                if (bound != null)
                {
                    ArgumentLocations[bound] = location;
                }
            }

            foreach (Variable variable in Activity.PublicVariables)
            {
                PublicEnvironment.Declare(variable, variable.Name, variable.CreateLocation(new ActivityContext(executor, null, PublicEnvironment)));
            }
            foreach (Variable variable in Activity.ImplementationVariables)
            {
                ImplementationEnvironment.Declare(variable, variable.Name, variable.CreateLocation(new ActivityContext(executor, this, ImplementationEnvironment)));
            }
            DynamicActivity dynamicActivity = Activity as DynamicActivity;
            if (dynamicActivity != null)
            {
                dynamicActivity.DeclareProperties(this);
            }
        }

        /// <summary>
        /// The values of the Out and InOut arguments, by name.
        /// </summary>
        internal Dictionary<string, object> GetOutputs()
        {
            Dictionary<string, object> outputs = new Dictionary<string, object>();
            foreach (KeyValuePair<RuntimeArgument, Location> pair in RuntimeArgumentLocations)
            {
                if (pair.Key.Direction != ArgumentDirection.In)
                {
                    outputs[pair.Key.Name] = pair.Value.Value;
                }
            }
            return outputs;
        }
    }
}
