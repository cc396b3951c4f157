/*
 * One scheduled command. The constructor copies a configuration entry, parses its six-field cron
 * pattern and arms a one-shot timer for the next match. When the timer fires, TryTick runs Tick,
 * which picks the target servers, sends the command to each eligible one and re-arms the timer. If
 * Tick throws, TryTick logs the error and re-arms instead. Commands starting with "@" are built-in
 * process actions, those starting with "!!" run on the host shell, and any other command goes to
 * the game server.
 */
using System;
using System.Linq;
using SharedLibraryCore;
using SharedLibraryCore.Interfaces;
using NCrontab;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CMAN
{
    class Job
    {
        public string cronString { get; private set; }
        public string gameCMD { get; private set; }
        public bool ignorePlayers { get; private set; }
        public Server.Game? game { get; private set; }
        public CrontabSchedule crontab { get; private set; }

        private Timer timer;
        private IManager manager;

        /// <summary>
        /// Cleared after the first scheduling, so only the first delay is logged.
        /// </summary>
        private bool firstTick = true;
        /// <summary>
        /// Time of the currently scheduled match. It starts at DateTime's default value, so the
        /// first setTimer counts from now.
        /// </summary>
        private DateTime occurrence;
        /// <summary>
        /// Set by Stop and checked before every re-arm.
        /// </summary>
        private bool stopped;

        public Job(JobCFGHelper cfg, IManager manager) {
            cronString = cfg.cron;
            gameCMD = cfg.command;
            ignorePlayers = cfg.ignorePlayers;
            game = cfg.game;

            this.manager = manager;

            // Seconds are the first field, so "0 30 5 * * *" matches 05:30:00 each day.
            var options = new CrontabSchedule.ParseOptions() {
                IncludingSeconds = true,
            };

            crontab = CrontabSchedule.Parse(cronString, options);

            setTimer();
        }

        internal void setTimer() {
            if (stopped) {
                return;
            }
            // Delay until the next match after both now and the occurrence just run, so an early
            // tick cannot run that occurrence twice; a pattern firing every five seconds yields a
            // value between zero and five seconds.
            var now = DateTime.Now;
            occurrence = crontab.GetNextOccurrence(now > occurrence ? now : occurrence);
            var nextOccurence = occurrence - now;
            if (firstTick) {
                manager.GetLogger(0).WriteInfo($"First tick for {this.ToString()} is in {nextOccurence.ToString()}");
                firstTick = false;
            }
            // The period is infinite, so this timer fires only once. Each later tick comes from
            // the new timer that the next setTimer call creates. The state object carries this job
            // for Tick to read back.
            timer = new Timer(TryTick, new stateHelper() { caller = this }, nextOccurence, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Stops the timer; a tick already running does not re-arm it.
        /// </summary>
        internal void Stop() {
            stopped = true;
            timer.Dispose();
        }

        public override string ToString() {
            return base.ToString() + $" CRON pattern: \"{cronString}\", Command: \"{gameCMD}\", ignorePlayers: \"{ignorePlayers}\" and game: \"{game}\"";
        }

        /// <summary>
        /// Runs a tick; a failure is logged and the job re-armed, so it neither ends the host nor
        /// stops the job.
        /// </summary>
        private void TryTick(object state) {
            try {
                Tick(state);
            } catch (Exception e) {
                manager.GetLogger(0).WriteError($"*TICK* failed for {this.ToString()}: {e.Message}");
                setTimer();
            }
        }

        private void Tick(object state) {
            // The job taken from the timer state is the instance that armed the timer.
            var _this = ((stateHelper)state).caller;
            manager.GetLogger(0).WriteInfo($"*TICK* for: {_this.ToString()}");

            List<Server> servers;
            // With no game configured, every server is targeted. Otherwise only servers whose
            // GameName equals the configured game are targeted.
            if (!_this.game.HasValue) {
                servers = _this.manager.GetServers().ToList();
                manager.GetLogger(0).WriteInfo("INVOKING ALL SERVERS!");
            } else {
                servers = _this.manager.GetServers().Where(x => x.GameName.Equals(_this.game)).ToList();
                manager.GetLogger(0).WriteInfo($"INVOKING {servers.Count} SERVERS.");
            }

            foreach (var server in servers) {
                // A server gets the command only if ignorePlayers is set or it has no clients.
                // Other servers are skipped until the next match.
                if (_this.ignorePlayers || server.ClientNum == 0) {
                    var msg = $"Executing \"{_this.gameCMD}\"";
                    manager.GetLogger(0).WriteInfo($"{msg} on server {server.EndPoint}!");
                    manager.GetLogger(server.EndPoint).WriteInfo(msg + '!');
                    // Built-in names are lower-cased after the "@", so they match in any case.
                    // They run only for servers on this host; a remote server gets nothing.
                    if (_this.gameCMD.StartsWith("@")) {
                        if (server.isLocal()) {
                            string builtInCMD = _this.gameCMD.Substring(1).ToLower();
                            switch (builtInCMD) {
                                case "processinfo":
                                    ServerProcessInfo(server, manager);
                                    continue;
                                case "kill":
                                    ServerProcessKill(server, manager);
                                    continue;
                                default:
                                    manager.GetLogger(0).WriteError("Unkown built in command $" + builtInCMD);
                                    continue;
                            }
                        }
                    } else if (_this.gameCMD.StartsWith("!!")) {
                        if (server.isLocal()) {
                            // The "!!" is dropped and every {PID} is replaced by the server's
                            // process id, which is -1 when the lookup fails. The shell output goes
                            // to both the main log and the server log, and null is logged as empty
                            // text.
                            string cmdResult = _this.gameCMD.Substring(2).Replace("{PID}", server.getPID().ToString()).ExecuteOnShell();
                            manager.GetLogger(0).WriteInfo(cmdResult ?? "");
                            manager.GetLogger(server.EndPoint).WriteInfo(cmdResult ?? "");
                        }
                    } else {
                        // Game commands are started without being awaited, so a slow send does not
                        // hold up the loop or the re-arm.
                        _= Utilities.ExecuteCommandAsync(server, _this.gameCMD);
                    }
                }
            }
            // Re-arms once the tick is done; TryTick re-arms after a failed one.
            _this.setTimer();
        }

        private void ServerProcessInfo(Server server, IManager manager) {
            var pid = server.getPID();
            // A non-positive id means the process lookup failed.
            if (pid <= 0) {
                return;
            }
            using var process = Process.GetProcessById(pid);
            manager.GetLogger(0).WriteInfo($"Server {server.Hostname} is running as {process.ProcessName} @{process.MachineName} and has PID {pid}");
        }

        private void ServerProcessKill(Server server, IManager manager) {
            var pid = server.getPID();
            // Ids of ten or less are skipped, which includes the -1 returned when the lookup
            // fails.
            if (pid <= 10) {
                return;
            }

            // Only Windows has a kill path; on other platforms nothing happens.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                ShellHelper.CMD($"taskkill /F /PID {pid}");
            }
        }
    }

    class stateHelper {
        public Job caller;
    }
}
