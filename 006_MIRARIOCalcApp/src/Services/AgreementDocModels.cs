using System.Text.Json.Serialization;

namespace MIRARIO.Calc.App.Services;

/// <summary>
/// <c>POST /api/article/agreement-doc {code}</c> → <c>{code, data:{title, html, version, updated}}</c>
/// (the notice text shown before "扫码核对"); lower-case names like CasePostRequest.
/// </summary>
internal sealed class AgreementDocRequest
{
    public string code { get; set; } = string.Empty;
}

internal sealed class AgreementDocResponse
{
    public int code { get; set; }

    public string? msg { get; set; }

    public AgreementDocData? data { get; set; }

    internal sealed class AgreementDocData
    {
        public string? title { get; set; }

        public string html { get; set; } = string.Empty;

        public string? version { get; set; }

        public string? updated { get; set; }
    }
}

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(AgreementDocRequest))]
[JsonSerializable(typeof(AgreementDocResponse))]
internal sealed partial class AgreementDocJsonContext : JsonSerializerContext
{
}
