/*
 * Holds a snapshot of controller state built from two root requests on an ApiClient. Each field
 * starts at a resource-string default, and FetchAsync replaces it only when a response is ok and
 * its value passes the check for that field. ToJson serialises all five fields under
 * resource-string keys.
 */
using System;using System.Collections.Generic;using System.Diagnostics;using System.Linq;using System.Text.Json.Nodes;using System.Threading;using System.Threading.Tasks;using System.Windows.Forms;
namespace App
{
    internal sealed class RobotStatus
    {
        public bool Gemeldet;
        public string Schrank = Resources.Messages.jN();
        public string Flansch = Resources.Messages.jn();
        public string Modell = Resources.Messages.aF();
        public string Kinematik = Resources.Messages.aF();
        /// <summary>
        /// jj is one of the two values that FetchAsync accepts for Schrank.
        /// </summary>
        public bool IsSchrankActive => Schrank == Resources.Messages.jj();
        public bool IsFlanschActive => Flansch == Resources.Messages.jK();

        public JsonObject ToJson() => new JsonObject { [Resources.Messages.jk()] = Schrank, [Resources.Messages.jL()] = Flansch, [Resources.Messages.jl()] = Modell, [Resources.Messages.jM()] = Kinematik, [Resources.Messages.jm()] = Gemeldet };

        /// <summary>
        /// Runs the two requests one after the other, and each is guarded on its own, so a failure
        /// in one still returns whatever the other filled in. Only cancellation of ct is rethrown;
        /// any other exception is swallowed and that part keeps its defaults.
        /// </summary>
        public static async Task<RobotStatus> FetchAsync(ApiClient api, CancellationToken ct)
        {
            var status = new RobotStatus();
            // Schrank is taken, and Gemeldet set, only if the value equals one of two known
            // strings. Flansch is checked the same way but never sets Gemeldet. A missing status
            // key casts to null, fails the comparison and leaves the default.
            try { var resp = await api.GetFromRootAsync(Resources.Messages.xw(), ct); if (resp.Ok && resp.Json is JsonObject statusJson) { var schrank = (string)statusJson[Resources.Messages.xX()]; var flansch = (string)statusJson[Resources.Messages.xx()]; if (schrank == Resources.Messages.jN() || schrank == Resources.Messages.jj()) { status.Schrank = schrank; status.Gemeldet = true; } if (flansch == Resources.Messages.jn() || flansch == Resources.Messages.jK()) status.Flansch = flansch; } } catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } catch { }
            // A missing or null field falls back to the same default used at construction.
            try
            { var info = await api.GetFromRootAsync(Resources.Messages.xY(), ct); if (info.Ok && info.Json is JsonObject infoJson) { status.Modell = (string)infoJson[Resources.Messages.Bu()] ?? Resources.Messages.aF(); status.Kinematik = (string)infoJson[Resources.Messages.xy()] ?? Resources.Messages.aF(); } }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { }
            return status;
        }
    }
}
