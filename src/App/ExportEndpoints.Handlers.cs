/*
 * Serves the export routes: SaveAsync writes the request body to a file, Open launches a saved
 * file, and ReadOpcSample returns a bundled sample. SaveAsync looks up the extension in Kinds,
 * checks LicensedExt, then picks the target path. If the Messages.Em() environment variable names
 * a directory, that directory is used; otherwise a SaveFileDialog runs on the UI thread. The body
 * is written to a staging file, moved into place, and the path is stored in _saved under a new id.
 * Open later uses that id.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;

using Buffers;
using Resources;

namespace App
{
    internal sealed partial class ExportEndpoints
    {
        /// <summary>
        /// Each accepted extension maps to dialog settings: filter and title in two forms chosen by
        /// Localizer.Pick, and a special folder plus subfolder for the first start directory. Title
        /// is also the _lastDir key, so kinds with the same title share a remembered directory (the
        /// first two entries share Messages.dn()).
        /// </summary>
        private static readonly Dictionary<string, (string Filter, string Title, Environment.SpecialFolder Base, string Sub, string FilterAlt, string TitleAlt)> Kinds = new()
        {
            [Messages.dm()] = (Messages.dN(), Messages.dn(), Environment.SpecialFolder.MyVideos, Messages.dO(), Messages.@do(), Messages.dP()),
            [Messages.dp()] = (Messages.dQ(), Messages.dn(), Environment.SpecialFolder.MyVideos, Messages.dO(), Messages.dq(), Messages.dP()),
            [Messages.Cb()] = (Messages.dR(), Messages.dr(), Environment.SpecialFolder.MyDocuments, Path.Combine(Messages.dO(), Messages.dS()), Messages.ds(), Messages.dT()),
            [Messages.dt()] = (Messages.dU(), Messages.du(), Environment.SpecialFolder.MyPictures, Messages.dO(), Messages.dV(), Messages.dv()),
            [Messages.dW()] = (Messages.dw(), Messages.dX(), Environment.SpecialFolder.MyDocuments, Path.Combine(Messages.dO(), Messages.dx()), Messages.dw(), Messages.dY()),
            [Messages.dy()] = (Messages.dZ(), Messages.dX(), Environment.SpecialFolder.MyDocuments, Path.Combine(Messages.dO(), Messages.dx()), Messages.dz(), Messages.dY()),
            [Messages.EA()] = (Messages.Ea(), Messages.EB(), Environment.SpecialFolder.MyDocuments, Path.Combine(Messages.dO(), Messages.Eb()), Messages.EC(), Messages.Ec()),
            [Messages.CH()] = (Messages.ED(), Messages.Ed(), Environment.SpecialFolder.MyDocuments, Path.Combine(Messages.dO(), Messages.Eb()), Messages.EE(), Messages.Ee()),
            [Messages.CF()] = (Messages.EF(), Messages.Ef(), Environment.SpecialFolder.MyDocuments, Path.Combine(Messages.dO(), Messages.EG()), Messages.Eg(), Messages.EH()),
            [Messages.Cd()] = (Messages.Eh(), Messages.EI(), Environment.SpecialFolder.MyDocuments, Path.Combine(Messages.dO(), Messages.Ei()), Messages.EJ(), Messages.Ej())
        };

        /// <summary>
        /// Extensions here also need a licensed feature. Product goes to IsFeatureAllowed, and the
        /// two messages are the localized refusal text.
        /// </summary>
        private static readonly Dictionary<string, (string Product, string Message, string MessageAlt)> LicensedExt = new()
        {
            [Messages.Cd()] = (Messages.EK(), Messages.Ek(), Messages.EL())
        };

        private async Task<IResult> SaveAsync([ParameterMarker] HttpContext ctx,
            [FromQuery(Name = "ext")] string? ext,
            [FromQuery(Name = "name")] string? name)
        {
            // A missing ext, or one not in Kinds, gets 400, so only Kinds keys can be saved.
            if (ext is null || !Kinds.TryGetValue(ext, out var kind))
                return Results.BadRequest();

            // With no current LicenseManager the `?.` yields null, which is not true, so the save
            // is blocked.
            if (LicensedExt.TryGetValue(ext, out var lic) && LicenseManager.Current?.IsFeatureAllowed(lic.Product) != true)
            {
                // A refusal is a 200 text body with a false flag, the product and a message, not
                // an error status.
                var blocked = new JsonObject
                {
                    [Messages.BT()] = false,
                    [Messages.FF()] = lic.Product,
                    [Messages.aw()] = Localizer.Pick(lic.Message, lic.MessageAlt)
                }.ToJsonString();
                return Results.Text(blocked, Messages.bZ());
            }

            // A blank name falls back to Messages.dO(); the name is sanitized before the extension
            // is added.
            var file = SaveFileEndpoints.SanitizeFileName(string.IsNullOrWhiteSpace(name) ? Messages.dO() : name) + Messages.DO() + ext;

            string path;
            // In this mode no dialog is shown, and an existing file at the path is replaced
            // without asking.
            var deposit = Environment.GetEnvironmentVariable(Messages.Em());
            if (!string.IsNullOrWhiteSpace(deposit))
            {
                Directory.CreateDirectory(deposit);
                path = Path.Combine(Path.GetFullPath(deposit), file);
            }
            else
            {
                // Without an owner form no dialog is attempted, and a localized failure is
                // returned.
                if (Owner == null)
                    return Results.Json(new JsonResult<bool, string>(false, Localizer.Pick(Messages.ub(), Messages.uC())));

                // A remembered directory that is blank or no longer exists falls back to the
                // kind's base folder plus subfolder.
                _lastDir.TryGetValue(kind.Title, out var start);
                if (string.IsNullOrWhiteSpace(start) || !Directory.Exists(start))
                    start = Path.Combine(Environment.GetFolderPath(kind.Base), kind.Sub);

                // Creation errors are ignored; the dialog still gets this start directory.
                try { Directory.CreateDirectory(start); } catch { }

                // Null means the user cancelled.
                var picked = OnUiThread(() =>
                {
                    using var dlg = new SaveFileDialog
                    {
                        Filter = Localizer.Pick(kind.Filter, kind.FilterAlt),
                        DefaultExt = ext,
                        AddExtension = true,
                        FileName = file,
                        InitialDirectory = start,
                        Title = Localizer.Pick(kind.Title, kind.TitleAlt),
                        OverwritePrompt = true
                    };
                    return dlg.ShowDialog(Owner) == DialogResult.OK ? dlg.FileName : null;
                });

                // Cancel returns the same result as a declined replace below.
                if (picked == null)
                    return Results.Json(new FlagResult<bool, bool>(false, true));

                // The extension is appended if the user removed or changed it in the dialog. The
                // dialog asked about the name without it, so a file at the new path is asked about
                // here, and a No cancels.
                if (!string.Equals(Path.GetExtension(picked), Messages.DO() + ext, StringComparison.OrdinalIgnoreCase))
                {
                    picked += Messages.DO() + ext;
                    if (File.Exists(picked) && !OnUiThread(() => SaveFileEndpoints.ConfirmReplace(Owner, picked, Localizer.Pick(kind.Title, kind.TitleAlt))))
                        return Results.Json(new FlagResult<bool, bool>(false, true));
                }

                // Remembered under the title, so the next dialog for any kind with this title
                // starts here.
                _lastDir[kind.Title] = Path.GetDirectoryName(picked)!;
                path = picked;
            }

            // Writing to a staging file and then moving it means a failed copy never leaves a
            // partial file at path.
            var staging = path + Messages.fB();
            try
            {
                // The stream is disposed before the move, so the staging file is closed when
                // File.Move runs.
                await using (var fs = File.Create(staging))
                    await ctx.Request.Body.CopyToAsync(fs);

                File.Move(staging, path, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Only IO and access errors are caught. The staging file is removed on a
                // best-effort basis and the message is returned; other exceptions propagate.
                try { File.Delete(staging); } catch { }
                return Results.Json(new JsonResult<bool, string>(false, e.Message));
            }

            // Each save gets a fresh id, formatted with Messages.Ci().
            var id = Guid.NewGuid().ToString(Messages.Ci());

            // Open resolves the id through _saved; entries are not removed here.
            _saved[id] = path;
            return Results.Json(new SavedFileResult<bool, string, string>(true, path, id));
        }

        private IResult Open([FromQuery(Name = "id")] string? id)
        {
            // An unknown id, or a file deleted since saving, gives 404.
            if (id is null || !_saved.TryGetValue(id, out var path) || !File.Exists(path))
                return Results.NotFound();

            // The variable that selects deposit mode also makes Open report success without
            // launching anything.
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(Messages.Em())))
                return Results.Ok();

            try
            {
                // Shell execute opens the file with its associated application; any launch error
                // becomes a failure result.
                _ = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                return Results.Json(new JsonResult<bool, string>(false, e.Message));
            }

            return Results.Ok();
        }

        public static readonly string OpcSample = Path.Combine(AppContext.BaseDirectory, Messages.El(), Messages.EG(), Messages.EM());

        /// <summary>
        /// A missing sample returns a false flag with the expected path and a message; otherwise
        /// the whole file is returned as text.
        /// </summary>
        private static IResult ReadOpcSample()
        {
            if (!File.Exists(OpcSample))
                return Results.Json(new SampleMissingResult<bool, string, string>(false, OpcSample, Localizer.Pick(Messages.uc(), Messages.uD())));

            return Results.Json(new SampleResult<bool, string, string>(true, OpcSample, File.ReadAllText(OpcSample)));
        }
    }
}
