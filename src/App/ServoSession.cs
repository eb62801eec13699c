/*
 * Drives six joints of a controller toward targets supplied from outside, on a background thread.
 * It streams values over a register connection and uses a second TCP port for a one-off script
 * upload. Start launches Run, which checks the controller, primes the command registers, uploads
 * the script and waits for a ready state. Run then loops once per received sample, moving a
 * commanded position toward the latest target under velocity and acceleration limits.
 * UpdateTarget, called from other threads, shares the target, hold flag, speed and watchdog time
 * with that loop through _lock. Every phase posts status through Report, and Dispose asks the loop
 * to end and waits for it.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Net.Sockets;using System.Text.Json;using System.Text.Json.Nodes;using System.Threading;
namespace App
{
    internal sealed class ServoSession : IDisposable
    {
        /// <summary>
        /// Input registers 42 to 47 carry the six joint targets, then the sequence number, then the
        /// command value. StateRegister is read back through a different channel prefix. MaxJump
        /// caps how far, per joint, a new target may lie from the current command.
        /// </summary>
        public const int FirstTargetRegister = 42, SequenceRegister = 46, CommandRegister = 47, StateRegister = 47; const double Hz = 125; const int StaleCycles = 40; const long WatchdogTimeoutMs = 1500; const double MaxJump = Math.PI / 2;
        readonly string _id,_host; readonly int _rtdePort,_secPort; readonly Action<JsonObject> _send; readonly object _lock=new();
        /// <summary>
        /// _lock guards _desired, _speed, _hold and _lastUpdate. _end is volatile because the loop
        /// reads it without the lock.
        /// </summary>
        double[] _desired; double _speed=0.5; bool _hold; volatile bool _end; long _lastUpdate=Environment.TickCount64; System.Threading.Thread _thread;
        public const double VMax=1.0,AMax=2.0;
        /// <summary>
        /// Finished becomes true in Run's finally block, whichever way Run exits.
        /// </summary>
        public JsonObject Last {get;private set;} public bool Finished {get;private set;}
        /// <summary>
        /// The send callback is invoked on the worker thread.
        /// </summary>
        public ServoSession(string id,string host,int rtdePort,int secPort,Action<JsonObject> send){_id=id;_host=host;_rtdePort=rtdePort;_secPort=secPort;_send=send;}
        public void Start() { _thread = new System.Threading.Thread(new System.Threading.ThreadStart(this.Run)) { IsBackground = true, Name = Resources.Messages.jO() + _host }; _thread.Start(); }
        /// <summary>
        /// Every call refreshes the watchdog, even when the target is rejected. Speed is clamped to
        /// 0.05 to 1.0, so 2.0 becomes 1.0. A target is copied in only if it has exactly six finite
        /// values and hold is false; otherwise the previous target stays.
        /// </summary>
        public void UpdateTarget(double[] target, bool hold, double? speed) { lock (_lock) { _lastUpdate = Environment.TickCount64; if (speed.HasValue) { _speed = Math.Clamp(speed.Value, 0.05, 1.0); } _hold = hold; if (target != null && target.Length == 6 && target.All(double.IsFinite) && !hold) _desired = target.ToArray(); } }

        /// <summary>
        /// Last keeps the message object itself, and the callback gets a deep clone, so changes
        /// made by the receiver do not reach Last. A passed-in extra object is modified in place.
        /// </summary>
        void Report(string state, string message, JsonObject extra = null) { var msg = extra ?? new JsonObject(); msg[Resources.Messages.bS()] = Resources.Messages.Fp(); msg[Resources.Messages.Fe()] = _id; msg[Resources.Messages.cS()] = state; msg[Resources.Messages.cT()] = message; Last = msg; _send(msg.DeepClone().AsObject()); }
        void Run()
        {
            try
            {
                using var rtde = new ControllerConnection(); rtde.Connect(_host, _rtdePort, 3000);
                // The order matters because SendCommand sends values by position: six targets,
                // then sequence, then command.
                var inputNames = Enumerable.Range(FirstTargetRegister, 6).Select(i => Resources.Messages.mQ() + i).Concat(new[] { Resources.Messages.jo() + SequenceRegister, Resources.Messages.jo() + CommandRegister }).ToArray();
                var (inId, inTypes) = rtde.RequestChannelTypes(inputNames);
                // A name counts as missing if no type came back for its position or its type is
                // neither of the two accepted type strings.
                var missing = inputNames.Where((name, i) => i >= inTypes.Length || inTypes[i] != Resources.Messages.Nu() && inTypes[i] != Resources.Messages.NU()).ToList();
                if (inId==0 || missing.Count>0) {Report(Resources.Messages.aw(),Localizer.Pick(Resources.Messages.iX() + string.Join(Resources.Messages.cG(),missing) + Resources.Messages.jP(), Resources.Messages.iY() + string.Join(Resources.Messages.cG(),missing) + Resources.Messages.jp()));return;}
                var notAccepted = rtde.SubscribeChannels(Hz,new[] {Resources.Messages.iZ(),Resources.Messages.jQ(),Resources.Messages.Jt(),Resources.Messages.jq(),Resources.Messages.jR(),Resources.Messages.jr() + StateRegister});
                if (notAccepted.Length>0) {Report(Resources.Messages.aw(),Localizer.Pick(Resources.Messages.jS(),Resources.Messages.js()) + string.Join(Resources.Messages.cG(),notAccepted));return;}
                // Any non-null message from CheckControllable aborts before anything is written to
                // the registers.
                rtde.StartStreaming(); var state=rtde.ReadValues(); var error=CheckControllable(state); if (error!=null) {Report(Resources.Messages.jT(),error);return;}
                // The command starts at the measured joint positions with zero velocity, so the
                // first commands ask for no motion.
                var start=(double[])state[Resources.Messages.jQ()]; var cmd=start.ToArray(); var vel=new double[6];
                // Until UpdateTarget supplies a target, the loop aims at the start position.
                lock(_lock) _desired=start.ToArray();
                int seq=1;
                // Increments seq before each send, wrapping from int.MaxValue back to 1, so the
                // first value sent is 2 and seq never reaches 0.
                void SendCommand(int value) => rtde.SendValues(inId, inTypes, cmd.Cast<object>().Concat(new object[] { seq = seq == int.MaxValue ? 1 : seq + 1, value }).ToArray());
                // Five cycles of command 1 before the upload.
                for (int i=0;i<5;i++) { SendCommand(1); state = rtde.ReadValues(); }
                Report(Resources.Messages.JU(), Localizer.Pick(Resources.Messages.jt(), Resources.Messages.jU()));
                var uploadError=SendServoProgram();
                if (uploadError!=null) {Report(Resources.Messages.aw(),uploadError);return;}
                long t0=Environment.TickCount64; bool ready=false;
                // Keeps sending command 1 while waiting up to 4000 ms for mode 2 and state
                // register value 1.
                do { state=rtde.ReadValues(); SendCommand(1);
                    if (GetMode(state)==2 && GetInt(state,Resources.Messages.jr() + StateRegister)==1) { ready=true; break; }
                    if (Environment.TickCount64-t0>4000) { Report(Resources.Messages.aw(), Localizer.Pick(Resources.Messages.ju() + GetMode(state) + Resources.Messages.jV(), Resources.Messages.jv() + GetMode(state) + Resources.Messages.jW()));DrainUntilStopped(rtde,SendCommand);return; }
                } while (!_end);
                // Reached without ready only when Dispose set _end during the wait; the session
                // then stops without a report.
                if (!ready) { DrainUntilStopped(rtde,SendCommand); return; }
                // Resets the watchdog, so time spent waiting does not count against
                // WatchdogTimeoutMs.
                lock(_lock) _lastUpdate=Environment.TickCount64;
                Report(Resources.Messages.jw(),Localizer.Pick(Resources.Messages.jX(),Resources.Messages.jx()));
                // dt comes from the controller's timestamp, not the local clock. It is clamped to
                // 0.0005 to 0.05 s: at 125 Hz it is about 0.008, and a repeated timestamp yields
                // 0.0005.
                double lastTime=(double)state[Resources.Messages.iZ()]; long lastLog=0;
                string endText=Localizer.Pick(Resources.Messages.jY(),Resources.Messages.jy());
                for(;;)
                {
                    var sample=rtde.ReadValues(); var time=(double)sample[Resources.Messages.iZ()]; var dt=Math.Clamp(time-lastTime,0.0005,0.05); lastTime=time; long now=Environment.TickCount64;
                    double[] desired; bool hold; double speed; long lastUpdate;
                    // UpdateTarget and the rejection path both replace _desired rather than
                    // mutating it, so desired can be read outside the lock.
                    lock(_lock) { desired=_desired; hold=_hold; speed=_speed; lastUpdate=_lastUpdate; }
                    // The checks run in a fixed order (stop request, watchdog, mode, state
                    // register 3), and the first match sets the final message.
                    if (_end) {endText=Localizer.Pick(Resources.Messages.jY(),Resources.Messages.jy());break;}
                    if (now-lastUpdate>WatchdogTimeoutMs) {endText=Localizer.Pick(Resources.Messages.jZ(),Resources.Messages.jz());break;}
                    if (GetMode(sample)!=2) {endText=Localizer.Pick(Resources.Messages.KA(),Resources.Messages.Ka());break;}
                    if (GetInt(sample,Resources.Messages.jr() + StateRegister)==3) {endText=Localizer.Pick(Resources.Messages.KB(),Resources.Messages.Kb());break;}
                    // Under hold the target is cmd itself, so delta is zero and MoveTowards only
                    // ramps velocity toward zero at AMax.
                    var target=hold ? cmd : desired;
                    bool targetDropped=false;
                    // For example, a joint 2.0 away from cmd exceeds π/2 (about 1.571), so the
                    // whole target is dropped.
                    for (int k=0;k<6;k++) if (Math.Abs(target[k]-cmd[k])>MaxJump) targetDropped=true;
                    // Resetting _desired stops the rejected target from being retried on the next
                    // cycle; motion resumes only after a new UpdateTarget.
                    if (targetDropped) { target=cmd; lock(_lock) _desired=cmd.ToArray(); }
                    // Speed scales the velocity cap: at speed 0.5, vmax is 0.5.
                    MoveTowards(cmd,vel,target,dt,VMax*speed,AMax);
                    SendCommand(1);
                    // Reports at most every 100 ms, or at once when a target was dropped. The
                    // error is the largest gap between target and measured joints, converted to
                    // degrees and rounded to two places.
                    if (now-lastLog>=100 || targetDropped) { lastLog=now; var cur=(double[])sample[Resources.Messages.jQ()]; double maxError=0; for(int j=0;j<6;j++) maxError=Math.Max(maxError,Math.Abs(target[j]-cur[j]));
                        Report(Resources.Messages.jw(), targetDropped?Localizer.Pick(Resources.Messages.KD(),Resources.Messages.Kd()):hold?Localizer.Pick(Resources.Messages.KC(),Resources.Messages.Kc()):Localizer.Pick(Resources.Messages.jX(),Resources.Messages.jx()), new() {[Resources.Messages.KE()] = Math.Round(maxError * 180 / Math.PI, 2),[Resources.Messages.Ke()]=Math.Round(speed,2),[Resources.Messages.KF()]=vel.Any(v => Math.Abs(v) > 0.001),[Resources.Messages.Kf()]=targetDropped}); }
                }
                Report(Resources.Messages.KG(), Localizer.Pick(Resources.Messages.Kg(), Resources.Messages.KH()));
                // The drain runs before the final report, so "ended" is posted only once the
                // controller has left mode 2 or 5 s have passed.
                DrainUntilStopped(rtde,SendCommand);
                Report(Resources.Messages.cm(),endText);
            }
            catch(Exception e){Report(Resources.Messages.aw(),Localizer.Pick(Resources.Messages.jO()+_host+Resources.Messages.JB()+_rtdePort+Resources.Messages.Dq()+e.Message, Resources.Messages.Kh()+_host+Resources.Messages.JB()+_rtdePort+Resources.Messages.Dq()+e.Message));}
            finally { Finished=true; }
        }
        /// <summary>
        /// Returns null only when the jq value is 7, mode is 1, and the jR bits have bit 0 or 1 set
        /// with none of bits 2 to 10 (2044 is 0x7FC). Modes 3 and 4 get their own message; every
        /// other mode gets a general one.
        /// </summary>
        static string CheckControllable(Dictionary<string, object> state)
        {
            if (GetInt(state,Resources.Messages.jq())!=7) return Localizer.Pick(Resources.Messages.KI(),Resources.Messages.Ki());
            int mode=GetMode(state);
            if (mode==1) { uint bits=state.TryGetValue(Resources.Messages.jR(),out var rv)?Convert.ToUInt32(rv):0; return (bits & 3)==0 || (bits & 2044u)!=0 ? Localizer.Pick(Resources.Messages.KL(),Resources.Messages.Kl()) : null; }
            if (mode!=4 && mode!=3) return Localizer.Pick(Resources.Messages.KJ(),Resources.Messages.Kj());
            return Localizer.Pick(Resources.Messages.KK(),Resources.Messages.Kk());
        }
        /// <summary>
        /// Sends command 0 each cycle with the last commanded joints for at most 5000 ms. It stops
        /// early once mode is no longer 2, but only after 100 ms have passed.
        /// </summary>
        void DrainUntilStopped(ControllerConnection connection,Action<int> send) { var t0=Environment.TickCount64; while(Environment.TickCount64-t0<5000) { var st=connection.ReadValues(); send(0); if (GetMode(st)!=2 && Environment.TickCount64-t0>100) break; } }
        // Joint-space profile: max per-joint change over cycle ≤ vmax·dt; accel limited via ramp.
        internal static void MoveTowards(double[] pos, double[] vel, double[] target, double dt, double vmax, double amax) { for (int i=0;i<6;i++) { double delta=target[i]-pos[i]; double dv=Math.Clamp(Math.Sign(delta)*Math.Min(vmax,Math.Sqrt(2*amax*Math.Abs(delta))) - vel[i],-amax*dt,amax*dt); vel[i]+=dv; double step=vel[i]*dt; if (Math.Abs(step)>Math.Abs(delta) && Math.Sign(step)==Math.Sign(delta)) { step=delta; vel[i]=0; } pos[i]+=step; } }

        /// <summary>
        /// Builds the script from resource fragments filled with the register numbers and
        /// StaleCycles, then writes it as ASCII to _secPort without reading any reply. Returns null
        /// on success, or a localised error message.
        /// </summary>
        string SendServoProgram()
        {
            var targetReads=string.Join(Resources.Messages.cG(),Enumerable.Range(FirstTargetRegister,6).Select(i=>Resources.Messages.xZ()+i+Resources.Messages.cg()));
            var script=new System.Text.StringBuilder().Append(Resources.Messages.KM()+Resources.Messages.Km()).Append(Resources.Messages.KN()+CommandRegister+Resources.Messages.Kn()).Append(Resources.Messages.KO()+SequenceRegister+Resources.Messages.Ko()).Append(Resources.Messages.KP()+Resources.Messages.Kp()+Resources.Messages.KQ()).Append(Resources.Messages.Kq()+SequenceRegister+Resources.Messages.Ko()).Append(Resources.Messages.KR()).Append(Resources.Messages.Kr()+StaleCycles+Resources.Messages.KS()+CommandRegister+Resources.Messages.Ks()).Append(Resources.Messages.KT()+CommandRegister+Resources.Messages.Kt()).Append(Resources.Messages.KU()).Append(Resources.Messages.Ku()+targetReads+Resources.Messages.KV()).Append(Resources.Messages.Kv()+Resources.Messages.KW()+Resources.Messages.Kw()).Append(Resources.Messages.KX()+CommandRegister+Resources.Messages.Kx()+CommandRegister+Resources.Messages.KY()).Append(Resources.Messages.Ky()).ToString(); 
            try
            {
                using var tcp = new TcpClient();
                using var cts = new CancellationTokenSource(3000);
                // A connection not made within 3000 ms cancels the wait and throws, and the catch
                // turns that into the returned message.
                tcp.ConnectAsync(_host, _secPort, cts.Token).AsTask().Wait(cts.Token);
                var bytes = System.Text.Encoding.ASCII.GetBytes(script);
                tcp.GetStream().Write(bytes);
                tcp.GetStream().Flush();
                // Pauses 150 ms before the using blocks close the socket.
                System.Threading.Thread.Sleep(150);
                return null;
            }
            catch (Exception e) { return Localizer.Pick(Resources.Messages.cP() + _secPort + Resources.Messages.KZ() + e.Message + Resources.Messages.Kz(), Resources.Messages.cP() + _secPort + Resources.Messages.kA() + e.Message + Resources.Messages.ka()); }
        }
        /// <summary>
        /// A missing key yields -1, which matches no mode checked elsewhere, so it counts as not
        /// running.
        /// </summary>
        static int GetMode(Dictionary<string,object> state) { return state.TryGetValue(Resources.Messages.Jt(),out var v)?Convert.ToInt32(v,System.Globalization.CultureInfo.InvariantCulture):-1; }
        static int GetInt(Dictionary<string,object> state,string key) { return state.TryGetValue(key,out var v)?Convert.ToInt32(v,System.Globalization.CultureInfo.InvariantCulture):-1; }
        /// <summary>
        /// The 7000 ms join exceeds the 5000 ms drain limit that Run may still need after seeing
        /// _end.
        /// </summary>
        public void Dispose() { _end=true; try { _thread?.Join(7000); } catch { } }
    }
}
