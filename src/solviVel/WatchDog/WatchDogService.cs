/*
 * Runs as a Windows service that keeps another Windows service alive by polling it from a
 * background thread about once a minute. OnStart first calls Config to read app settings into
 * fields, then starts the Monitor thread; OnStop sets IfStop and waits briefly for that thread to
 * finish. On each cycle, if the watched process is running, the loop may restart the watched
 * service once a day at a configured hour. If the process is absent and no exit.ok file is in the
 * install folder, the loop starts the service. IfStop, guarded by a lock, is the flag both threads
 * use while the loop runs.
 */
using log4net;
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using PELDEBEX.Library.CommonLibrary;

namespace PELDEBEX.Deploy.WatchDog
{
    internal class WatchDogService : ServiceBase
    {
        #region Service Initialization & Finalization

        private readonly static ILog     m_logger              = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private              string      m_monitorProcessName  = null;
        private              string      m_monitorServiceName  = null;
        private              string      m_monitorServicePath  = null;
        private              bool        m_ifAutoRestart       = false;
        private              int         m_autoRestartHour;
        /// <summary>
        /// DateTime.MinValue never shares a date with the current day, so the first eligible hour
        /// after start always triggers a restart.
        /// </summary>
        private              DateTime    m_lastAutoRestart     = DateTime.MinValue;
        private              Thread      m_threadMonitor       = null;
        private              bool        m_ifStop              = false;
        private readonly     object      m_ifStopLock          = new object();
        private              System.ComponentModel.IContainer components = null;

        public WatchDogService()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "InfoFlo Server Monitor";
        }

        protected override void OnStart(string[] args)
        {
            m_logger.Info("Starting InfoFlo Server Monitor service...");
            Config();
            StartMonitor();
            m_logger.Info("Started InfoFlo Server Monitor service.");
        }

        protected override void OnStop()
        {
            m_logger.Info("Stopping InfoFlo Server Monitor service...");
            StopMonitor();
            m_logger.Info("Stopped InfoFlo Server Monitor service.");
        }

        /// <summary>
        /// Any missing or unparsable required setting ends the process with exit code 1. The return
        /// after each Exit is never reached.
        /// </summary>
        private void Config()
        {
            try
            {
                m_monitorProcessName = System.Configuration.ConfigurationManager.AppSettings["MonitorProcessName"];
                if (string.IsNullOrEmpty(m_monitorProcessName))
                {
                    m_logger.Error("Please configure MonitorProcessName in App.config!");
                    System.Environment.Exit(1);
                    return;
                }
                m_logger.Info("MonitorProcessName: " + m_monitorProcessName);

                m_monitorServiceName = System.Configuration.ConfigurationManager.AppSettings["MonitorServiceName"];
                if (string.IsNullOrEmpty(m_monitorServiceName))
                {
                    m_logger.Error("Please configure MonitorServiceName in App.config!");
                    System.Environment.Exit(1);
                    return;
                }
                m_logger.Info("MonitorServiceName: " + m_monitorServiceName);

                // Auto-restart is on only when the setting is exactly "on". An empty
                // AutoRestartHour turns it off and ends Config early, leaving m_autoRestartHour at
                // 0.
                m_ifAutoRestart = (System.Configuration.ConfigurationManager.AppSettings["AutoRestart"] == "on");
                if (string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["AutoRestartHour"]))
                {
                    m_ifAutoRestart = false;
                    return;
                }

                try
                {
                    // The value is compared with DateTime.Hour, so only 0 to 23 can ever match.
                    // Any other number parses but never triggers a restart.
                    m_autoRestartHour = System.Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["AutoRestartHour"]);
                }
                catch (Exception e)
                {
                    m_logger.Error("Invalid AutoRestartHour value in App.config!", e);
                    System.Environment.Exit(1);
                }
            }
            catch (Exception e)
            {
                m_logger.Error("Failed to get configuration settings!", e);
                System.Environment.Exit(1);
            }
        }

        /// <summary>
        /// The stop flag is written by the service control thread in StartMonitor and StopMonitor
        /// and read by the monitor thread. Every access goes through TimedLock on m_ifStopLock.
        /// </summary>
        public bool IfStop
        {
            get 
            {
                using (TimedLock.Lock(m_ifStopLock))
                {
                    return m_ifStop;
                }
            }
            set
            {
                using (TimedLock.Lock(m_ifStopLock))
                {
                    m_ifStop = value;
                }
            }
        }

        private void StartMonitor()
        {
            m_threadMonitor = new Thread(Monitor);
            m_threadMonitor.Name = "InfoFlo Server Monitor";
            // The flag is cleared before Start so the new thread does not see a stale true and
            // exit at once.
            IfStop = false;
            m_threadMonitor.Start();
        }

        private void StopMonitor()
        {
            IfStop = true;
            try
            {
                // Join returns after at most 10 seconds whether or not the thread has ended, and
                // its result is ignored. An exception here, such as on a thread that was never
                // created, is only logged.
                m_threadMonitor.Join(10000);
            }
            catch(System.Exception e)
            {
                m_logger.Error("Failed to stop service monitor!", e);
            }
        }

        /// <summary>
        /// Each pass through the loop body ends in the finally block. Every continue therefore
        /// still waits out the pause of up to 60 seconds before the next check.
        /// </summary>
        private void Monitor()
        {
            while (!IfStop)
            {
                try
                {
                    var proxy = new WindowsInstallerProxy();
                    var path = proxy.GetWindowsServicePath("InfoFlo Server");
                    if (string.IsNullOrEmpty(path))
                    {
                        continue;
                    }

                    // The path is stored only when it changes, so the log line appears once per
                    // new location. The stored value is later used to look for exit.ok.
                    if (path != m_monitorServicePath)
                    {
                        m_monitorServicePath = path;
                        m_logger.Info("Found service installed at: " + m_monitorServicePath);
                    }

                    #region First pass
                    if (Process.GetProcessesByName(m_monitorProcessName).Length != 0)
                    {
                        // If auto - restart
                        if (m_ifAutoRestart)
                        {
                            DateTime now = DateTime.Now;
                            // Allows at most one restart per calendar day. If Hour is 3, the first
                            // tick between 03:00 and 03:59 restarts the service and sets
                            // m_lastAutoRestart, so later ticks that day are skipped.
                            if (now.Date == m_lastAutoRestart.Date) continue;
                            if (now.Hour == m_autoRestartHour)
                            {
                                m_logger.Debug("Auto-restarting InfoFlo server...");
                                ServiceController sc = new ServiceController(m_monitorServiceName);

                                try
                                {
                                    // Stop service
                                    m_logger.Debug("Stopping InfoFlo server...");
                                    sc.Stop();
                                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(3));
                                    m_logger.Debug("InfoFlo server stopped.");
                                }
                                catch (Exception e)
                                {
                                    m_logger.Error("Failed to stop InfoFlo Server!", e);
                                }

                                // Only the first matching process is checked. It gets up to 60
                                // seconds to exit after the stop request and is killed if it is
                                // still running.
                                var monitoredProcess = Process.GetProcessesByName(m_monitorProcessName);
                                if (monitoredProcess.Length != 0)
                                {
                                    try
                                    {
                                        // Kill process
                                        if (!(monitoredProcess[0].WaitForExit(60000) || monitoredProcess[0].HasExited))
                                        {
                                            m_logger.Debug("Killing InfoFlo Server process...");
                                            monitoredProcess[0].Kill();
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        m_logger.Error("Failed to kill InfoFlo Server process!", e);
                                    }
                                }

                                // This one-minute pause and the waits around it do not check
                                // IfStop. A stop request made during a restart can therefore
                                // outlast the 10-second Join in StopMonitor.
                                Thread.Sleep(60000);

                                try
                                {
                                    // Start service
                                    m_logger.Debug("Starting InfoFlo server...");
                                    sc.Start();
                                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(10));
                                    m_logger.Debug("InfoFlo server started.");
                                }
                                catch (Exception e)
                                {
                                    m_logger.Error("Failed to start InfoFlo Server!", e);
                                    // m_lastAutoRestart is not updated on failure, so the next
                                    // tick within the same hour tries the whole restart again.
                                    continue;
                                }

                                m_lastAutoRestart = now;
                            }
                        }
                        continue;
                    }
                    #endregion

                    #region Second pass
                    // Reached only when no process with the configured name is running. If exit.ok
                    // exists in the install folder, the service is left stopped.
                    if (File.Exists(Path.Combine(m_monitorServicePath, "exit.ok"))) continue;

                    {
                        ServiceController sc = new ServiceController(m_monitorServiceName);

                        // Start service
                        m_logger.Debug("Starting InfoFlo server...");
                        // Exceptions from Start or WaitForStatus here are not caught locally. They
                        // fall to the outer catch, so the start is tried again on the next cycle.
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(10));
                        m_logger.Debug("InfoFlo server started.");
                    }
                    #endregion
                }
                catch (Exception e)
                {
                    m_logger.Error("Unknown exception!", e);
                }
                finally
                {
                    // Sleeping in one-second steps lets a stop request end the loop within about a
                    // second instead of after the full minute.
                    for (int i = 0; i < 60; ++i)
                    {
                        if (IfStop) break;
                        Thread.Sleep(1000);
                    }
                }
            }
        }

        #endregion
    }
}
