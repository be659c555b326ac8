/*
 * Data shapes for posting a case to the server and reading its reply. The reply holds a numeric
 * code, an optional message and, when present, data with the case's Guid, type, code and note.
 */
using System;

namespace MIRARIO.Calc.App.Services;

internal sealed class CasePostRequest
{
    public int caseType { get; set; }

    public string id { get; set; } = string.Empty;

    public string docId { get; set; } = string.Empty;

    public string content { get; set; } = string.Empty;

    public string metadata { get; set; } = string.Empty;

    public bool refresh { get; set; }
}

internal sealed class CasePostResponse
{
    public int code { get; set; }

    public string? msg { get; set; }

    public CasePostData? data { get; set; }

    internal sealed class CasePostData
    {
        public Guid caseId { get; set; }

        public int caseType { get; set; }

        public string? caseCode { get; set; }

        public string? note { get; set; }
    }
}
