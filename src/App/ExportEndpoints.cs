/*
 * Registers the three export routes and holds the state the handlers share. That state lives in
 * concurrent dictionaries, because requests can run in parallel.
 */
using System.Collections.Concurrent;
using System.Windows.Forms;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;

using Resources;

namespace App
{
    internal sealed partial class ExportEndpoints
    {
        private readonly ConcurrentDictionary<string, string> _saved = new();
        private readonly ConcurrentDictionary<string, string> _lastDir = new();

        public Form? Owner { get; set; }

        public void MapEndpoints(WebApplication app)
        {
            app.MapPost(Messages.dL(), SaveAsync);
            app.MapGet(Messages.dl(), ReadOpcSample);
            app.MapPost(Messages.dM(), Open);
        }

        /// <summary>
        /// Dialogs must run on the owner's thread. Without a live owner the action runs on the
        /// calling thread.
        /// </summary>
        private T OnUiThread<T>(Func<T> action)
        {
            if (Owner != null && !Owner.IsDisposed)
                return (T)Owner.Invoke(action);
            return action();
        }
    }
}
