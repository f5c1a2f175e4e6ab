/*
 * Static helpers for logging and for keeping settings as config.json beside the program. Each log
 * write appends one line under one lock, optionally prefixed with local time. Config reads and
 * writes share a second lock, so within this process a save never interleaves with a load.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace uclbrt
{
    public static class Common
    {
        private static readonly object _log_lock = new object();
        private static readonly object _config_lock = new object();

        private static string ConfigPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json"); }
        }

        /// <summary>
        /// Goes to the trace listeners, not to client.log.
        /// </summary>
        public static void Debug(string message)
        {
            System.Diagnostics.Trace.WriteLine(message);
        }

        //日志：写在程序旁的 client.log
        public static void LogWrite(string message, bool withTime)
        {
            lock (_log_lock)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client.log"),
                    (withTime ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") : "") + message + Environment.NewLine);
            }
        }

        //读取配置，未保存过时返回 null
        public static Config LoadConfig()
        {
            lock (_config_lock)
            {
                if (!File.Exists(ConfigPath))
                {
                    return null;
                }
                // A file holding only the JSON null also gives null here, and malformed JSON
                // throws.
                return JsonConvert.DeserializeObject<Config>(File.ReadAllText(ConfigPath));
            }
        }

        public static void SaveConfig(Config config)
        {
            lock (_config_lock)
            {
                File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(config, Formatting.Indented));
            }
        }
    }
}
