/*
 * Runs a hidden, off-screen WinForms window that hosts WebView2 with the browser arguments for the
 * normalized graphics mode. It navigates to a page and waits for one web message whose JSON fields
 * are merged into a result object, then turns that object into an exit code. A 60-second
 * thread-pool guard and a 40-second UI timer bound the run. The result, stamped with code and
 * elapsed time, always goes to the log and optionally to a file, and the per-run WebView2 data
 * folder is then deleted with retries.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace App
{
    internal static class WebGlProbe
    {
        /// <summary>
        /// Exit codes returned by Run: Ok and SoftwareOnly come from Evaluate, Failed when the
        /// reported checks fail, NoWebView when no message ever arrived.
        /// </summary>
        public const int Ok = 0;
        public const int SoftwareOnly = 1;
        public const int Failed = 2;
        public const int NoWebView = 3;

        const string Page =
"<!doctype html><html><head><meta charset=\"utf-8\"></head><body style=\"margin:0;background:#000\">\n" +
"<canvas id=\"c\" width=\"256\" height=\"256\"></canvas>\n<script>\n" +
"(async () => {\n" +
"  const r = { webgl2: false, drawOk: false, lost: false, software: false };\n" +
"  let phase = 'context';\n" +
"  const send = () => chrome.webview.postMessage(JSON.stringify(r));\n" +
"  const wait = (ms) => new Promise((res) => setTimeout(res, ms));\n" +
"  try {\n" +
"    const c = document.getElementById('c');\n" +
"    c.addEventListener('webglcontextlost', (e) => { r.lost = true; r.lostPhase = phase; e.preventDefault(); });\n" +
"    const gl = c.getContext('webgl2', { antialias: true });\n" +
"    r.webgl2 = !!gl;\n" +
"    if (!gl) { r.webgl1 = !!document.createElement('canvas').getContext('webgl'); send(); return; }\n" +
"    const dbg = gl.getExtension('WEBGL_debug_renderer_info');\n" +
"    r.renderer = String(dbg ? gl.getParameter(dbg.UNMASKED_RENDERER_WEBGL) : gl.getParameter(gl.RENDERER));\n" +
"    r.vendor = String(dbg ? gl.getParameter(dbg.UNMASKED_VENDOR_WEBGL) : gl.getParameter(gl.VENDOR));\n" +
"    r.maxTexture = gl.getParameter(gl.MAX_TEXTURE_SIZE);\n" +
"    r.software = /SwiftShader|llvmpipe|softpipe|Basic Render|Microsoft Basic|Software/i.test(r.renderer);\n" +
"    phase = 'shader';\n" +
"    const sh = (t, s) => { const o = gl.createShader(t); gl.shaderSource(o, s); gl.compileShader(o);\n" +
"      if (!gl.getShaderParameter(o, gl.COMPILE_STATUS)) throw new Error('shader: ' + gl.getShaderInfoLog(o)); return o; };\n" +
"    const p = gl.createProgram();\n" +
"    gl.attachShader(p, sh(gl.VERTEX_SHADER, '#version 300 es\\nin vec2 a;void main(){gl_Position=vec4(a,0.,1.);}'));\n" +
"    gl.attachShader(p, sh(gl.FRAGMENT_SHADER, '#version 300 es\\nprecision highp float;uniform float k;out vec4 o;' +\n" +
"      'void main(){float s=0.;for(int i=0;i<200;i++){s+=sin(gl_FragCoord.x*.01+float(i)*k);}o=vec4(1.,.5,clamp(s*1e-6,0.,.01),1.);}'));\n" +
"    gl.bindAttribLocation(p, 0, 'a');\n" +
"    gl.linkProgram(p);\n" +
"    if (!gl.getProgramParameter(p, gl.LINK_STATUS)) throw new Error('link: ' + gl.getProgramInfoLog(p));\n" +
"    gl.useProgram(p);\n" +
"    gl.bindBuffer(gl.ARRAY_BUFFER, gl.createBuffer());\n" +
"    gl.bufferData(gl.ARRAY_BUFFER, new Float32Array([-1, -1, 3, -1, -1, 3]), gl.STATIC_DRAW);\n" +
"    gl.enableVertexAttribArray(0);\n" +
"    gl.vertexAttribPointer(0, 2, gl.FLOAT, false, 0, 0);\n" +
"    const k = gl.getUniformLocation(p, 'k');\n" +
"    const px = new Uint8Array(4);\n" +
"    let busy = 0, frames = 0;\n" +
"    phase = 'draw';\n" +
"    for (let i = 0; i < 30 && !gl.isContextLost(); i++) {\n" +
"      const t0 = performance.now();\n" +
"      gl.clearColor(0, 0, 0, 1);\n" +
"      gl.clear(gl.COLOR_BUFFER_BIT);\n" +
"      gl.uniform1f(k, 0.001 * (i + 1));\n" +
"      gl.drawArrays(gl.TRIANGLES, 0, 3);\n" +
"      gl.readPixels(128, 128, 1, 1, gl.RGBA, gl.UNSIGNED_BYTE, px);\n" +
"      busy += performance.now() - t0;\n" +
"      frames++;\n" +
"      await wait(5);\n" +
"    }\n" +
"    r.frames = frames;\n" +
"    r.pixel = Array.from(px);\n" +
"    r.drawOk = !gl.isContextLost() && px[0] >= 245 && px[1] >= 115 && px[1] <= 140 && px[3] >= 245;\n" +
"    r.msPerFrame = frames ? Math.round(busy / frames * 10) / 10 : null;\n" +
"    r.glError = gl.getError();\n" +
"    phase = 'wait';\n" +
"    await wait(1000);\n" +
"    r.lost = r.lost || gl.isContextLost();\n" +
"  } catch (e) { r.error = String((e && e.message) || e); }\n" +
"  send();\n" +
"})();\n" +
"</script></body></html>";

        public static int Run(string outFile, string mode)
        {
            mode = GraphicsMode.NormalizeMode(mode);
            // Seeded with mode, program version and OS version; any field the page sends under the
            // same key later overwrites these.
            var result = new JsonObject { [Resources.Messages.en()] = mode, [Resources.Messages.eO()] = Program.Version,
                         [Resources.Messages.eo()] = Environment.OSVersion.VersionString };
            // The first ten characters of a fresh Guid give each run its own data folder, so
            // concurrent or leftover runs never share a store.
            string userDataFolder = Path.Combine(Path.GetTempPath(),
                Resources.Messages.eP() + Guid.NewGuid().ToString(Resources.Messages.Ci()).Substring(0, 10));
            var watch = Stopwatch.StartNew();
            // Clocked from the start: creating the form / WebView2 loading on a loaded machine
            // can already take seconds, and nothing would then ever write the file.
            var guard = new System.Threading.Timer(_ =>
            {
                // Runs on a thread-pool thread while the UI may still be blocked, so it writes the
                // result itself and ends the whole process rather than waiting for Run to return.
                result[Resources.Messages.aw()] = Resources.Messages.uR(); Write(outFile, result, NoWebView, watch);
                Environment.Exit(NoWebView);
            }, null, 60000, Timeout.Infinite);

            try
            {
                // Borderless, hidden from the taskbar and placed at -4000,-4000, so the window
                // really exists for WebView2 without being seen.
                var form = new Form { FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false,
                                      StartPosition = FormStartPosition.Manual,
                                      Location = new System.Drawing.Point(-4000, -4000),
                                      Size = new System.Drawing.Size(300, 300),
                                      Text = Resources.Messages.ep() };
                WebView2 web = null;
                bool answered = false;
                var timeout = new System.Windows.Forms.Timer { Interval = 40000 };
                // Stopped on first tick so it fires once; the timeout reason is recorded only if
                // no message came, and closing the form ends Application.Run.
                timeout.Tick += (_, _) => { timeout.Stop(); if (!answered) result[Resources.Messages.aw()] = Resources.Messages.ur(); form.Close(); };
                form.Load += async (_, _) =>
                {
                    timeout.Start();   // counted from when a window can actually exist, not from launch
                    try
                    {
                        // Browser arguments are applied at environment creation, so the mode must
                        // be fixed before this call and cannot change afterwards in the same
                        // process.
                        var env = await CoreWebView2Environment.CreateAsync(
                            userDataFolder: userDataFolder,
                            options: new CoreWebView2EnvironmentOptions(GraphicsMode.GetBrowserArguments(mode)));
                        result[Resources.Messages.aBA()] = env.BrowserVersionString;

                        web = new WebView2 { Dock = DockStyle.Fill };
                        form.Controls.Add(web);
                        await web.EnsureCoreWebView2Async(env);
                        web.CoreWebView2.ProcessFailed += (_, a) =>
                        {
                            // The first renderer or browser failure creates the array and each
                            // later one appends, so several crashes in one run are all kept.
                            var failures = result[Resources.Messages.uS()] as JsonArray ?? new JsonArray();
                            failures.Add($"{a.ProcessFailedKind}{Resources.Messages.X()}{a.Reason}{Resources.Messages.us()}{a.ExitCode}");
                            result[Resources.Messages.uS()] = failures;
                        };
                        web.CoreWebView2.WebMessageReceived += (_, a) =>
                        {
                            try
                            {
                                // Keys are copied to a list before the loop because entries are
                                // removed while iterating, and each node is detached from o
                                // because a JsonNode may have only one parent. For example,
                                // {"drawOk":true} becomes result["drawOk"]=true.
                                if (JsonNode.Parse(a.TryGetWebMessageAsString()) is JsonObject o)
                                    foreach (var k in new System.Collections.Generic.List<string>(o.Select(p => p.Key)))
                                    { var v = o[k]; o.Remove(k); result[k] = v; }
                            }
                            catch (Exception ex) { result[Resources.Messages.aw()] = ex.Message; }
                            // Set even when parsing threw, so any reply counts as answered and
                            // goes through Evaluate rather than becoming NoWebView.
                            answered = true; form.Close();
                        };
                        web.CoreWebView2.NavigateToString(Resources.Messages.aBa());
                    }
                    catch (Exception ex) { result[Resources.Messages.aw()] = Resources.Messages.aBB() + ex.Message; result[Resources.Messages.aBb()] = true; form.Close(); }
                };

                // Blocks until the form closes, whether through a reply, the 40-second timer or
                // the setup catch.
                Application.Run(form);
                timeout.Dispose();
                // Exceptions from disposing a WebView2 whose process already died are swallowed so
                // the result still gets written.
                try { web?.Dispose(); } catch { }

                // Without a reply, from timeout or a setup exception, the run is reported as
                // NoWebView whatever the result holds.
                int code = answered ? Evaluate(result) : NoWebView;
                Write(outFile, result, code, watch);
                // A renderer takes a beat to release the store — deleting right away loses every time.
                for (int i = 0; i < 10 && Directory.Exists(userDataFolder); i++)
                {
                    // Up to ten attempts with a 300 ms pause after each failure, so at most about
                    // three seconds are spent before the folder is left behind.
                    try { Directory.Delete(userDataFolder, true); }
                    catch
                    {
                        Thread.Sleep(300);
                    }
                }
                return code;
            }
            finally { guard.Dispose(); }
        }

        static int Evaluate(JsonObject result)
        {
            // Failed unless the first two keys are both true and the third is not. Otherwise the
            // fourth key picks SoftwareOnly over Ok, so a passing run on a software renderer gives
            // 1.
            if (!IsTrue(result, Resources.Messages.eQ()) || !IsTrue(result, Resources.Messages.eq()) || IsTrue(result, Resources.Messages.eR())) return Failed;
            return IsTrue(result, Resources.Messages.eL()) ? SoftwareOnly : Ok;
        }

        static void Write(string outFile, JsonObject result, int code, Stopwatch watch)
        {
            // Code and elapsed milliseconds are added last, overwriting any same-named fields that
            // came from the page.
            result[Resources.Messages.aC()] = code;
            result[Resources.Messages.DA()] = watch.ElapsedMilliseconds;
            string json = result.ToJsonString();
            Logger.Append(Resources.Messages.er(), json);
            // The log entry is written even with no output path; the file is optional.
            if (string.IsNullOrEmpty(outFile)) return;
            try
            {
                // GetDirectoryName returns null for a root path, hence the empty check; any
                // failure creating the directory or writing the file is ignored.
                string dir = Path.GetDirectoryName(Path.GetFullPath(outFile));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(outFile, json);
            }
            catch { }
        }

        /// <summary>
        /// Only a JSON boolean true counts; a missing key, null, a number or the string "true" all
        /// read as false.
        /// </summary>
        static bool IsTrue(JsonObject result, string key) => result[key] is JsonValue v && v.TryGetValue(out bool b) && b;
    }
}
