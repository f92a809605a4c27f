/*
 * Runs a list of child activities one after another, starting each only when the one before it
 * completes, and then finishes. Execute schedules the first child. OnChildCompleted reads the
 * index in lastIndexHint, stores the next index and schedules that child. After the last child it
 * sets bodyCompleted. With three children the index goes 0, 1, 2, and at 2 the next value, 3, is
 * not below the count, so the run ends. Both are implementation variables, so each running
 * instance keeps its own index and flag.
 */
using System.Activities;
using System.Activities.Validation;
using System.Linq;
using System.Collections.ObjectModel;

namespace PolicyExecutor
{

  public sealed class ForEachSequence : NativeActivity
  {
    public Collection<Activity> Activities { get; set; }
    public Collection<Variable> Variables { get; set; }

    /// <summary>
    /// Becomes true once the last child has completed; after that, ScheduleChildActivities
    /// schedules nothing and this activity completes.
    /// </summary>
    Variable<bool> bodyCompleted = new Variable<bool> { Name = "BodyCompleted" };
    /// <summary>
    /// Holds the index of the child most recently scheduled. It starts at the int default 0, which
    /// matches the first child that Execute schedules.
    /// </summary>
    Variable<int> lastIndexHint = new Variable<int> { Name = "LastIndexHint" };

    public ForEachSequence()
      : base()
    {
      Activities = new Collection<Activity>();
      Variables = new Collection<Variable>();
    }

    protected override void CacheMetadata(NativeActivityMetadata metadata)
    {
      metadata.AddImplementationVariable(lastIndexHint);
      metadata.AddImplementationVariable(bodyCompleted);

      metadata.SetVariablesCollection(Variables);

      metadata.SetChildrenCollection(Activities);

      base.CacheMetadata(metadata);

      // An empty list is reported as a validation error. ScheduleChildActivities also checks the
      // count, so an empty run simply completes.
      if (Activities.Count == 0)
      {
        metadata.AddValidationError(new ValidationError("At least one object must be added to " + this.DisplayName));
      }
    }

    protected override void Execute(NativeActivityContext context)
    {
      ScheduleChildActivities(context);
    }

    void ScheduleChildActivities(NativeActivityContext context)
    {
      if (ActivitiesCollectionIsNotEmpty() && ActivitiesHaveNotCompleted(context))
        context.ScheduleActivity(Activities.First(), OnChildCompletedCallback);
    }

    CompletionCallback onChildCompleted;

    /// <summary>
    /// The delegate is created once and then reused for every child that gets scheduled.
    /// </summary>
    CompletionCallback OnChildCompletedCallback
    {
      get
      {
        if (onChildCompleted == null)
          onChildCompleted = new CompletionCallback(OnChildCompleted);

        return onChildCompleted;
      }
    }

    void OnChildCompleted(NativeActivityContext context, ActivityInstance completedInstance)
    {
      // get the current index value from the index variable
      var index = lastIndexHint.Get(context);
      // compute the next index
      var nextIndex = index + 1;

      //if there's more activities left, schedule the next one and update the current index
      if (nextIndex < Activities.Count)
      {
        // The index is stored before scheduling so the next completion reads the child that is now
        // running.
        lastIndexHint.Set(context, nextIndex);

        var nextActivity = Activities[nextIndex];
        context.ScheduleActivity(nextActivity, OnChildCompletedCallback);
      }

      else

      {
        bodyCompleted.Set(context, true);
        // bodyCompleted is already true, so this call schedules nothing, no work is left pending
        // and the activity completes.
        this.ScheduleChildActivities(context);
      }
    }

    bool ActivitiesHaveNotCompleted(NativeActivityContext context)
    {
      return !bodyCompleted.Get(context);
    }

    bool ActivitiesCollectionIsNotEmpty()
    {
      return Activities.Count > 0;
    }
  }
}
