using Microsoft.AspNetCore.Builder;

namespace App;

/// <summary>The program's remaining endpoints; no caller names a route of them.</summary>
internal static class MiscEndpoints
{
    public static void MapEndpoints(WebApplication app) { }
}
