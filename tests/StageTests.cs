/*
 * Checks that a new Pod initialization stage requires the Pod, has valid values and runs in an
 * empty runtime context.
 */
using BGC.Scripting;
using Stimuli.Pod;
using Xunit;

public class StageTests
{
    [Fact]
    public void NewStageRequiresThePodAndAlwaysRuns()
    {
        var stage = new PodInitializationStageInfo();

        Assert.True(stage.RequirePod);
        Assert.True(stage.CurrentValuesValid());
        Assert.True(stage.GetShouldRun(new GlobalRuntimeContext()));
    }
}
