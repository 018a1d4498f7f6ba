// Stand-in for the AutoCount SDK (the accounting program can't be had here): the scripting
// licence hook that Synapse answers "no" to, so user scripts never run.
namespace AutoCount.Scripting;

public delegate bool CheckScriptingLicenseHandler();

public static class ScriptManager
{
    public static event CheckScriptingLicenseHandler? OnCheckScriptingLicense;
}
