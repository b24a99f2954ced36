using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ElveVel.Executor.Core;

namespace ElveVel.Executor.Cli.NX
{
    /// <summary>One engine run: the install to launch, our engine folder, the run directory, the
    /// engine method and its params, and where log lines and progress events go.</summary>
    internal sealed class NxRunOptions
    {
        public NxInstall Install;
        public string EngineDir;
        public string RunDir;
        public string Method;
        public JsonValue.Object Params;
        public Action<string> Log;
        public Action<JsonValue.Object> Progress;
    }

    /// <summary>
    /// Runs the engine under NX's run_journal: writes the request, launches run_journal with the
    /// engine script and request, follows progress.jsonl under the watchdog (killing a hung run)
    /// and reads the outcome. The rules are Core's (NxEngine, NxWatchdog).
    /// </summary>
    internal static class NxRun
    {
        /// <summary>How often the progress file and the watchdog are looked at.</summary>
        private const int PollMilliseconds = 500;

        /// <summary>The launch refusals that hold before anything runs; writes nothing. A null
        /// runDir (not chosen yet) is not checked.</summary>
        public static void Check(string engineDir, string runDir)
        {
            NxEngine.LaunchPath(Path.Combine(engineDir, NxEngine.MainScript));
            if (runDir == null)
            {
                return;
            }
            NxEngine.CheckRunDirectory(runDir);
            // A directory that does not exist yet has no short name to fall back on; the request
            // path is checked again once Run has written it.
            if (Directory.Exists(runDir))
            {
                NxEngine.LaunchPath(Path.GetFullPath(runDir));
            }
        }

        /// <summary>Runs one engine method to its outcome; Seconds is the wall time of the run.</summary>
        public static NxOutcome Run(NxRunOptions options)
        {
            Stopwatch clock = Stopwatch.StartNew();
            string runDir = Path.GetFullPath(options.RunDir);
            string requestPath;
            try
            {
                requestPath = NxEngine.WriteRequest(runDir, options.Method, options.Params);
            }
            catch (NxFailure f)
            {
                options.Log?.Invoke("nx " + options.Method + ": " + f.ErrorKind + ": " + f.Message);
                return Finish(new NxOutcome { Ok = false, ErrorKind = f.ErrorKind, Message = f.Message }, clock);
            }

            using (TextWriter file = TextWriter.Synchronized(
                new StreamWriter(Path.Combine(runDir, "executor.log"), true) { AutoFlush = true }))
            {
                Action<string> fileLog = s => file.WriteLine(DateTime.UtcNow.ToString("o") + " " + s);
                Action<string> log = s =>
                {
                    fileLog(s);
                    options.Log?.Invoke(s);
                };
                log("nx " + options.Method + ": NX " + (options.Install.Release ?? "unknown release")
                    + " (" + options.Install.Key + ") at " + options.Install.BaseDir + ", run directory " + runDir);

                NxProgress progress = new NxProgress();
                NxFailure kill = null;
                int delivered = 0;
                Process process;
                try
                {
                    string script = NxEngine.LaunchPath(Path.Combine(options.EngineDir, NxEngine.MainScript));
                    string request = NxEngine.LaunchPath(requestPath);
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = options.Install.RunJournal,
                        Arguments = NxEngine.Arguments(script, request),
                        WorkingDirectory = runDir,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    foreach (string dropped in NxEngine.PrepareEnvironment(psi.EnvironmentVariables, runDir))
                    {
                        log("run_journal starts without the inherited " + dropped);
                    }
                    log("starting " + psi.FileName + " " + psi.Arguments);
                    process = Process.Start(psi);
                    if (process == null)
                    {
                        throw new NxFailure(NxErrorKinds.Launch, "run_journal did not start: " + psi.FileName);
                    }
                }
                catch (NxFailure f)
                {
                    log("nx " + options.Method + ": " + f.ErrorKind + ": " + f.Message);
                    return Finish(new NxOutcome { Ok = false, ErrorKind = f.ErrorKind, Message = f.Message }, clock);
                }
                catch (Win32Exception e)
                {
                    string message = "NX's run_journal could not be started (" + e.Message + "): " + options.Install.RunJournal;
                    log("nx " + options.Method + ": " + NxErrorKinds.Launch + ": " + message);
                    return Finish(new NxOutcome { Ok = false, ErrorKind = NxErrorKinds.Launch, Message = message }, clock);
                }

                using (process)
                {
                    log("run_journal pid " + process.Id);
                    // Each stream signals once, with null data, when it has ended.
                    CountdownEvent streamsEnded = new CountdownEvent(2);
                    process.OutputDataReceived += (sender, e) => { if (e.Data != null) fileLog("run_journal stdout: " + e.Data); else streamsEnded.Signal(); };
                    process.ErrorDataReceived += (sender, e) => { if (e.Data != null) fileLog("run_journal stderr: " + e.Data); else streamsEnded.Signal(); };
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    NxWatchdog watchdog = new NxWatchdog(DateTime.UtcNow);
                    while (!process.WaitForExit(PollMilliseconds))
                    {
                        progress = NxEngine.ReadProgress(runDir);
                        delivered = Deliver(progress, delivered, options.Progress, fileLog);
                        kill = watchdog.Check(DateTime.UtcNow, progress);
                        if (kill != null)
                        {
                            log(kill.Message);
                            Kill(process, progress.EnginePid, log);
                            break;
                        }
                    }
                    // Bounded, and so is the wait for the redirected streams' last lines: a child
                    // left behind by run_journal keeps them open.
                    bool exited = process.WaitForExit(PollMilliseconds);
                    streamsEnded.Wait(PollMilliseconds);
                    progress = NxEngine.ReadProgress(runDir);
                    delivered = Deliver(progress, delivered, options.Progress, fileLog);
                    // A run_journal that outlived its kill has no exit code yet.
                    if (!exited) log("run_journal pid " + process.Id + " has not exited");
                    else log("run_journal exited with code " + process.ExitCode + " (0x" + unchecked((uint)process.ExitCode).ToString("X8") + ")");
                }

                NxOutcome outcome = NxEngine.ReadOutcome(runDir, options.Method, progress, kill);
                Finish(outcome, clock);
                log(outcome.Ok
                    ? "nx " + options.Method + ": ok in " + outcome.Seconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " s"
                    : "nx " + options.Method + ": " + outcome.ErrorKind + ": " + outcome.Message);
                return outcome;
            }
        }

        private static NxOutcome Finish(NxOutcome outcome, Stopwatch clock)
        {
            outcome.Seconds = clock.Elapsed.TotalSeconds;
            return outcome;
        }

        /// <summary>Hands each event not yet delivered to the progress callback; returns the new count.</summary>
        private static int Deliver(NxProgress progress, int delivered, Action<JsonValue.Object> callback, Action<string> fileLog)
        {
            for (int i = delivered; i < progress.Events.Count; i++)
            {
                fileLog("engine event: " + progress.Events[i].WriteCompact());
                callback?.Invoke(progress.Events[i]);
            }
            return Math.Max(delivered, progress.Events.Count);
        }

        /// <summary>Ends a hung run: run_journal, and the engine process it reported when that is
        /// another one.</summary>
        private static void Kill(Process process, int? enginePid, Action<string> log)
        {
            try
            {
                process.Kill();
                log("killed run_journal pid " + process.Id);
            }
            catch (Exception e) when (e is InvalidOperationException || e is Win32Exception)
            {
                log("run_journal pid " + process.Id + " could not be killed: " + e.Message);
            }
            if (enginePid.HasValue && enginePid.Value != process.Id)
            {
                try
                {
                    using (Process engine = Process.GetProcessById(enginePid.Value))
                    {
                        engine.Kill();
                    }
                    log("killed engine pid " + enginePid.Value);
                }
                catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is Win32Exception)
                {
                    log("engine pid " + enginePid.Value + " could not be killed: " + e.Message);
                }
            }
        }
    }
}
