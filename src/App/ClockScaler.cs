/*
 * Keeps a scaled clock whose value is an origin _c0 plus the wall milliseconds elapsed since _w0,
 * multiplied by the factor _f. Every read and change of this state goes through one lock.
 */
using System;
using System.Text.Json.Nodes;

namespace App;

internal static class ClockScaler {
    static readonly object Lock = new object();
    static double _w0 = UnixMilliseconds();
    static double _c0 = _w0;
    static double _f = 1d;
    static bool _mixed;
    static string _ref;
    public static double UnixMilliseconds() => (DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds;
    public static double ScaledTime() {
        lock (Lock) {
            return _c0 + (UnixMilliseconds() - _w0) * _f;
        }
    }
    public static double Factor { get { lock (Lock) return _f; } }
    public static bool SetFactor(double factor, bool mixed, string reference) {
        lock (Lock) {
            bool changed = mixed != _mixed || reference != _ref;
            _mixed = mixed;
            _ref = reference;
            // Changes under 3% of the current factor are ignored. With _f at 1, a new factor of
            // 1.02 differs by 0.02, which is below 0.03, so only a mixed or reference change is
            // reported.
            if (System.Math.Abs(factor - _f) < 0.03 * _f) {
                return changed;
            }
            // Rebasing folds the elapsed time into _c0 at the old rate before the factor is
            // swapped, so ScaledTime stays continuous.
            double now = UnixMilliseconds();
            _c0 += (now - _w0) * _f;
            _w0 = now;
            _f = factor;
            return true;
        }
    }
    public static JsonObject Snapshot() {
        lock (Lock) {
            return new JsonObject {
                [Resources.Messages.bS()] = Resources.Messages.Fq(),
                [Resources.Messages.iP()] = _w0,
                [Resources.Messages.ip()] = _c0,
                [Resources.Messages.iQ()] = System.Math.Round(_f, 4),
                [Resources.Messages.iq()] = _mixed,
                [Resources.Messages.iR()] = _ref
            };
        }
    }
}
