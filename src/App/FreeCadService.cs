using System.Windows.Forms;
using Microsoft.AspNetCore.Builder;

namespace App;

/// <summary>The FreeCAD service as the program creates it; no route or member of it is called beyond these.</summary>
internal sealed class FreeCadService(AppSettings settings) : IDisposable
{
    public Form? Owner { get; set; }

    public void MapRoutes(WebApplication app) { }

    public void Dispose() { }
}
