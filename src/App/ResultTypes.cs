/*
 * Generic records for the endpoints' JSON answers. Each type parameter sets the type of one field,
 * so a single record shape serves answers whose fields carry different types.
 */
namespace App;

// The JSON answers of the save, export and cleanup endpoints (serialized with camel-case names).
internal sealed record JsonResult<TSuccess, TError>(TSuccess Success, TError Error);
internal sealed record FlagResult<TSuccess, TCancelled>(TSuccess Success, TCancelled Cancelled);
internal sealed record SavedFileResult<TSuccess, TPath, TId>(TSuccess Success, TPath Path, TId Id);
internal sealed record SampleMissingResult<TSuccess, TPath, TError>(TSuccess Success, TPath Path, TError Error);
internal sealed record SampleResult<TSuccess, TPath, TContent>(TSuccess Success, TPath Path, TContent Content);
internal sealed record ErrorResult<TOk, TError>(TOk Ok, TError Error);
internal sealed record ValueResult<TOk, TFreed>(TOk Ok, TFreed Freed);
internal sealed record OkFlagResult<TOk>(TOk Ok);
