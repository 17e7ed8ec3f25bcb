/*
 * Scans the running processes for names containing any entry of a forbidden list, returning true
 * only when no process matches.
 */
using Client.BehaviorReporter.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace Client.BehaviorReporter.Service
{
    public class CheatingWatcher : ICheatingWatcher
    {
        public bool CheatingCheck()
        {
            var processNames = Process.GetProcesses().ToList();
            // ORs a substring test per entry, so a process named QMacro64 matches QMacro. The test
            // is case-sensitive, and an empty entry would match every process.
            var anyCheating = this.ForbList.Aggregate(false, (current, forbidden) => current || processNames.Exists(p => p.ProcessName.Contains(forbidden)));
            if (anyCheating)
            {
                // The sense is inverted: false means a forbidden process was found.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Public and settable, so callers can replace or extend the three default entries.
        /// </summary>
        public List<string> ForbList { get; set; }

        public CheatingWatcher()
        {
            ForbList = new List<string>();
            ForbList.Add("按键精灵");
            ForbList.Add("QMacro");
            ForbList.Add("我的脚本");
        }
    }
}
