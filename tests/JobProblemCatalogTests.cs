/*
 * Checks two job-screen helpers. IsSourceLockProblem accepts exactly the three source-volume lock
 * codes and treats any other code, or null, as no lock problem. PhaseStepViewModel turns a phase
 * state into the IsActive and IsDone flags, and raises change notifications only when the state
 * actually changes.
 */
using DriveArchiverGui.Core;
using DriveArchiverGui.ViewModels;
using Xunit;

namespace DriveArchiverGui.Tests;

public class JobProblemCatalogTests
{
    [Fact]
    public void IsSourceLockProblem_KnowsTheThreeSourceLockCodes()
    {
        // Only the code matters to the check, so the other fields are left empty.
        static ProblemEvent Problem(string code) => new(code, "", "", [], default);
        Assert.True(JobProblemCatalog.IsSourceLockProblem(Problem("source-volume-busy")));
        Assert.True(JobProblemCatalog.IsSourceLockProblem(Problem("source-volume-lock-failed")));
        Assert.True(JobProblemCatalog.IsSourceLockProblem(Problem("source-volume-dismount-failed")));
        Assert.False(JobProblemCatalog.IsSourceLockProblem(Problem("license")));
        Assert.False(JobProblemCatalog.IsSourceLockProblem(null));
    }

    [Fact]
    public void PhaseSteps_ShowTheAggregatorsPhaseStates()
    {
        var agg = new JobProgressAggregator();
        agg.Apply(new PhaseEvent("imaging", 0, 2, default));
        // Starting the phase at index 1 marks the phase at index 0 as done.
        agg.Apply(new PhaseEvent("manifest", 1, 2, default));
        var steps = agg.Phases.Select(p => new PhaseStepViewModel { Name = p.Name, State = p.State }).ToList();
        Assert.Equal([(false, true), (true, false)], steps.Select(s => (s.IsActive, s.IsDone)));

        var raised = new List<string?>();
        steps[0].PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        steps[0].State = PhaseState.Active;
        // Assigning the same state again raises nothing, so one change yields exactly three
        // notifications.
        steps[0].State = PhaseState.Active;
        Assert.Equal(["State", "IsActive", "IsDone"], raised);
    }
}
