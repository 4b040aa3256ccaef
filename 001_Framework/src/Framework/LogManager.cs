/*
 * Builds the form for a device step report and passes it, with a fixed URL, to the replaceable
 * poster delegate, and reads memory figures. Awake, reached through HostAwake, registers the
 * instance exposed by instance. The form needs a platform id, taken from MuInterface or
 * Main.instance, plus SystemInfo values, and can throw while being built. poster and
 * processMemoryBytes are static delegates that a host or test can replace. By default they only
 * log the request and read the process working set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Framework
{
    /// <summary>
    /// Envia as etapas do aparelho e le dados de memoria.
    /// </summary>
    public class LogManager
    {
        /// <summary>
        /// Equals 1024 * 1024, as a float.
        /// </summary>
        public const float MB = 1048576.0f;

        /// <summary>
        /// Set by every Awake call, so the latest one wins. ResetForTests clears it.
        /// </summary>
        private static LogManager m_Instance;

        private string actionStepsUrl = "https://stats.example/kingapi?action=MobileData";

        private bool needReduce = false;

        private bool isAnalysised;

        public static LogManager instance
        {
            get {
                return m_Instance;
            }
        }

        public static bool hasInstance
        {
            get {
                return m_Instance != null;
            }
        }

        /// <summary>Transporte do POST; o padrao so registra a URL e o formulario.</summary>
        public static Action<string, IList<KeyValuePair<string, string>>> poster
            = delegate(string url, IList<KeyValuePair<string, string>> form) {
                // EncodeForm percent-encodes the fields in list order, so the logged body matches
                // the form's order.
                UnityEngine.Debug.Log("LogManager.HttpPostActionSteps (sem poster): " + url + " " + LabLogBuffer.EncodeForm(form));
            };

        public static Func<long> processMemoryBytes
            = delegate {
                // The using block disposes the Process object. The value is in bytes, which
                // GetUseMemory converts.
                using (Process p = Process.GetCurrentProcess())
                    return p.WorkingSet64;
            };

        protected virtual void Awake()
        {
            m_Instance = this;
        }

        public void HostAwake()
        {
            Awake();
        }

        /// <summary>So teste: zera a instancia.</summary>
        internal static void ResetForTests()
        {
            m_Instance = null;
        }

        public static void BindLogListener(UnityEngine.Application.LogCallback logCallback)
        {
            UnityEngine.Application.logMessageReceived += logCallback;
        }

        public static void RemoveLogListener(UnityEngine.Application.LogCallback logCallback)
        {
            UnityEngine.Application.logMessageReceived -= logCallback;
        }

        public bool NeedReduceInterPhp()
        {
            return false;
        }

        private string GetPid()
        {
            string pid;
            // On the external path, the id comes straight from MuInterface. Otherwise a nonzero
            // serverConfigId is used instead, so 12 becomes "12", and 0 falls back to MuInterface.
            if (MuInterface.Instance.IsExternalNet())
            {
                pid = MuInterface.Instance.GetPid();
            }
            else
            {
                if (Main.instance == null)
                {
                    throw new NullReferenceException("Main.instance == null");
                }
                int serverConfigId = Main.instance.serverConfigId;
                pid = serverConfigId != 0 ? serverConfigId.ToString(CultureInfo.InvariantCulture) : MuInterface.Instance.GetPid();
            }
            // A null id becomes "", so the form never carries null for platform.
            if (string.IsNullOrEmpty(pid))
            {
                return "";
            }
            return pid;
        }

        private string version = "0";

        public void SetVersion(object gameVersion)
        {
            if (gameVersion == null)
            {
                throw new NullReferenceException();
            }
            // Stores the ToString form, so 3 becomes "3".
            this.version = gameVersion.ToString();
        }

        private string GetVersion()
        {
            // A null or empty version reports as "0".
            if (string.IsNullOrEmpty(this.version))
            {
                this.version = "0";
            }
            return this.version;
        }

        public IList<KeyValuePair<string, string>> BuildActionStepsForm(int type)
        {
            List<KeyValuePair<string, string>> form = new List<KeyValuePair<string, string>>();
            // GetPid runs first, so its exception stops the build before any SystemInfo value is
            // read.
            string pid = GetPid();
            form.Add(new KeyValuePair<string, string>("platform", pid));
            form.Add(new KeyValuePair<string, string>("type", type.ToString(CultureInfo.InvariantCulture)));
            string deviceModel = SystemInfo.deviceModel;
            if (deviceModel == null) {
                throw new NullReferenceException("SystemInfo.deviceModel == null");
            }
            form.Add(new KeyValuePair<string, string>("mobile", deviceModel));
            // A fixed literal is sent as uname on every report.
            form.Add(new KeyValuePair<string, string>("uname", "尚未登录"));
            form.Add(new KeyValuePair<string, string>("version", GetVersion()));
            form.Add(new KeyValuePair<string, string>("imei", SystemInfo.deviceUniqueIdentifier));
            form.Add(new KeyValuePair<string, string>("model", SystemInfo.deviceType.ToString()));
            return form;
        }

        public void HttpPostActionSteps(int type)
        {
            IList<KeyValuePair<string, string>> form = BuildActionStepsForm(type);
            poster(this.actionStepsUrl, form);
        }

        public static int GetUseMemory()
        {
            bool failed = false;
            long bytes;
            try {
                // A throwing delegate is logged and makes the method return 0.
                bytes = processMemoryBytes();
            } catch (Exception ex) {
                UnityEngine.Debug.Log(ex.ToString());
                failed = true;
                bytes = 0L;
            }
            if (failed)
            {
                return 0;
            }
            // Integer division truncates, so 157,786,400 bytes gives 150.
            return (int)(bytes / 1048576L);
        }

        public static int ParseMemTotal(string firstLine)
        {
            // Takes the first run of digits after "MemTotal:" and divides by 1000. "MemTotal:
            // 3824564 kB" gives 3824. Without "MemTotal:", Substring(-1) throws, and with no
            // digits, int.Parse("") throws.
            string value = Regex.Match(
                firstLine.Substring(firstLine.IndexOf("MemTotal:", StringComparison.Ordinal)),
                "(\\d+)").Groups[1].Value;
            return int.Parse(value, CultureInfo.InvariantCulture) / 1000;
        }

        public static int GetTotalMemory()
        {
            return SystemInfo.systemMemorySize;
        }

        public static int GeFreeDiskMemory()
        {
            // Narrows the reported value to int.
            return (int)MuInterface.Instance.systemAvaialbeMemorySize();
        }
    }
}
