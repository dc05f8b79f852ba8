/*
 * Contract that assembles a PreparedDiagnosticBundle in one synchronous call.
 */
using GlassVideoPlayer.Platform;
using GlassVideoPlayer.Platform.Api;

namespace GlassVideoPlayer.Platform.Diagnostics;

internal interface IDiagnosticBundleBuilder
{
    PreparedDiagnosticBundle Prepare();
}
