/*
 * Runs a line-based JSON command loop. Each non-blank stdin line is parsed into a dictionary and
 * passed to RecorderController.Handle, and every event the environment emits is also written to
 * stdout as one JSON object. RecorderHost wraps env.Emit before constructing the controller, so
 * the controller emits through the wrapped delegate. Json supplies tolerant accessors that fall
 * back to defaults on missing or mistyped values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;
using Solrivel.Recorder.Core;

namespace Solrivel.Recorder.Protocol {
    // JSON helpers over the framework's JavaScriptSerializer. Numbers may arrive boxed
    // as int, long or decimal.
    internal static class Json {
        /// <summary>
        /// MaxJsonLength is raised to the maximum so large payloads are not rejected by the default
        /// limit.
        /// </summary>
        private static readonly JavaScriptSerializer Ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public static Dictionary<string, object> ParseObject(string line) {
            // Invalid JSON throws from the serializer and non-object JSON such as an array or
            // number fails the cast; Run turns both into a bad-command event.
            object o = Ser.DeserializeObject(line);
            var d = o as Dictionary<string, object>;
            if (d == null) throw new FormatException("a command must be a JSON object");
            return d;
        }

        /// <summary>
        /// Serialization happens under a lock on the shared serializer because events may be
        /// written from several threads.
        /// </summary>
        public static string Write(object o) { lock (Ser) return Ser.Serialize(o); }

        public static string Str(Dictionary<string, object> d, string key, string def = null) {
            object v;
            return d.TryGetValue(key, out v) && v != null
                ? Convert.ToString(v, CultureInfo.InvariantCulture) : def;
        }
        public static bool Bool(Dictionary<string, object> d, string key, bool def = false) {
            object v;
            // Only a real JSON boolean counts; a string "true" or a number returns the default.
            return d.TryGetValue(key, out v) && v is bool ? (bool)v : def;
        }
        public static long Long(Dictionary<string, object> d, string key, long def = 0) {
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return def;
            // Accepts boxed int, long, decimal or numeric strings; a decimal 2.7 converts to 3,
            // while "abc" or an out-of-range value yields def.
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); } catch { return def; }
        }
        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string key) {
            // Null when the key is missing or the value is not a JSON object.
            object v; return d.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
        }
    }

    // The stdin/stdout host: every complete line on stdin is one JSON command, every
    // recorder event is one line on stdout. Writes to stdout are serialized by a lock.
    internal sealed class RecorderHost {
        private readonly TextReader _in;
        private readonly TextWriter _out;
        private readonly object _outLock = new object();
        private readonly RecorderController _controller;

        public RecorderHost(TextReader input, TextWriter output, RecorderEnvironment env,
                            string defaultRoot, bool useTimer) {
            _in = input; _out = output;
            // Any emitter already set is captured and still runs before the stdout line is
            // written.
            var inner = env.Emit;
            env.Emit = (name, data) => {
                if (inner != null) inner(name, data);
                WriteEvent(name, data);
            };
            _controller = new RecorderController(env, defaultRoot, useTimer);
        }

        public RecorderController Controller { get { return _controller; } }

        private void WriteEvent(string name, IDictionary<string, object> data) {
            var o = new Dictionary<string, object> {
                ["evt"] = name,
                ["ts"] = DateTime.UtcNow.ToString("o")
            };
            // Data entries are copied after evt and ts, so a data key with either name overwrites
            // them.
            if (data != null) foreach (var e in data) o[e.Key] = e.Value;
            string line = Json.Write(o);
            // Flushed after every line so the reading process sees each event at once.
            lock (_outLock) { _out.WriteLine(line); _out.Flush(); }
        }

        public int Run() {
            _controller.StartupSweep();
            string line;
            // Stops when a handled command requests shutdown or when stdin closes and ReadLine
            // returns null.
            while (!_controller.ShutdownRequested && (line = _in.ReadLine()) != null) {
                if (line.Trim().Length == 0) continue;
                Dictionary<string, object> cmd;
                try { cmd = Json.ParseObject(line); }
                catch (Exception) {
                    WriteEvent("error", new Dictionary<string, object> { ["code"] = "bad-command", ["stringKey"] = NamedStates.ErrorKey("bad-command") });
                    continue;
                }
                _controller.Handle(cmd);
            }
            // Reaching here without a shutdown request means the input closed, which is reported
            // through ControllerLost before the controller is disposed.
            if (!_controller.ShutdownRequested) _controller.ControllerLost();
            _controller.Dispose();
            return 0;
        }
    }
}
