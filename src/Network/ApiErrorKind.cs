/*
 * Classifies API failures into six kinds, with NetworkTransient as 0 and the default.
 */
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PeldeNor.Network;

public enum ApiErrorKind
{
    NetworkTransient,
    AuthRequired,
    AuthExpired,
    ServerError5xx,
    ClientError4xx,
    Unknown,
}
