using System.Reflection;
using RalriNor.Core.State;
using RalriNor.Core.Storage;
using RalriNor.Core.Sync;
using Xunit;

// AppState is one static state per process, as in the program: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalriNor.Core.Tests;

/// <summary>
/// A computer for the tests: its own base data folder (RALRINOR_DATA_DIR), booted as the program boots.
/// Using another folder is using another computer, with its own device key.
/// </summary>
public static class Env
{
    public const string Master = "Correct-Horse-42";

    public static string NewDevice()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ralrinor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Use(dir);
        return dir;
    }

    /// <summary>Starts the program afresh on the computer whose base folder is <paramref name="dir"/>.</summary>
    public static void Use(string dir)
    {
        Settle();
        // Like an account switch, a change of computer waits for a running sync round.
        SyncManager.BeginAccountSwitch();
        try
        {
            Environment.SetEnvironmentVariable(DataPaths.EnvVar, dir);
            DataPaths.SetAccount(null);
            AppState.ReloadForDir();
            AppState.Boot();
        }
        finally { SyncManager.EndAccountSwitch(); }
    }

    /// <summary>A new computer with a registered, unlocked account.</summary>
    public static RegisterResult NewAccount(string name = "测试账户")
    {
        NewDevice();
        var r = AppState.RegisterUser(name, Master);
        Assert.True(r.Ok, r.Error);
        AppState.FinishSetupFlow();
        return r;
    }

    /// <summary>
    /// Vault writes run in the background (AppState.SaveVaultCore, numbered by _saveSeq): wait until
    /// the last one queued has been written before reading files.
    /// </summary>
    public static void Settle()
    {
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static;
        long Read(string name) => (long)typeof(AppState).GetField(name, Hidden)!.GetValue(null)!;
        for (var waited = 0; Read("_savedSeq") < Read("_saveSeq") && waited < 10_000; waited += 20) Thread.Sleep(20);
        lock (typeof(AppState).GetField("SaveGate", Hidden)!.GetValue(null)!) { }
    }
}
