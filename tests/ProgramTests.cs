namespace BelteTec.Tests;

public class ProgramTests
{
    // J7: a missing setting the code checks for ends the run with its own ERROR line, in the console and the log.
    [Fact]
    public void MissingDatabaseNameEndsWithItsError()
    {
        var run = Harness.RunProgram(Harness.Config("update_mode=false", "debug_mode=true", "database_name="));
        const string error = "ERROR\tNo database_name detected in the config.";
        Assert.Contains(error, run.Console);
        Assert.Contains(error, run.Log);
        Assert.Contains("Failure occurred.", run.Console);
    }
}
