/*
 * Builds a print-ready snapshot of a mediation application document for a fixed-layout paper form.
 * `From` copies the header fields and passes every request line and every party field through
 * `PaperBlank.Pad`, each with its own column width. `ToPrintRow` applies those widths to a single
 * party row. `From` always adds a blank applicant row when there are no applicants. It adds a
 * blank respondent row when there are no respondents, but only if the document is not in
 * co-applicant mode.
 */
using System;
using System.Collections.Generic;
using MIRARIO.Calc.Core.Documents;

namespace MIRARIO.Calc.App.Services.Print
{
    public sealed class ApplicationPrintData
    {
        /// <summary>
        /// Per-column widths handed to `PaperBlank.Pad` as its second argument; all are whole
        /// numbers except `AddressWidth` (30.5).
        /// </summary>
        private const int RequestPaperWidth = 26;
        private const int ApplicantNameWidth = 6;
        private const int RespondentNameWidth = 6;
        private const int GenderWidth = 3;
        private const int NationalityWidth = 5;
        private const int AgeWidth = 3;
        private const int OccupationWidth = 11;
        private const int ContactWidth = 14;
        private const double AddressWidth = 30.5;

        public static ApplicationPrintData From(PeopleMediationApplicationDocument document, string caseNo)
        {
            // Only `document` is checked; a null `caseNo` is stored as given.
            ArgumentNullException.ThrowIfNull(document);
            // Only the first three requests are printed and any further ones are dropped; a
            // missing slot becomes `Pad(string.Empty, 26)`, so with two requests `Request3` still
            // gets the blank 26-wide value.
            var data = new ApplicationPrintData
            {
                CaseNo = caseNo,
                Title = document.Title,
                Facts = document.Facts,
                Request1 = PaperBlank.Pad(document.Requests.Count > 0 ? document.Requests[0] : string.Empty, RequestPaperWidth),
                Request2 = PaperBlank.Pad(document.Requests.Count > 1 ? document.Requests[1] : string.Empty, RequestPaperWidth),
                Request3 = PaperBlank.Pad(document.Requests.Count > 2 ? document.Requests[2] : string.Empty, RequestPaperWidth),
                ApplyDate = document.ApplyDate,
                Unit = PaperBlank.FallbackUnit(document.Unit),
                Declaration = document.Declaration
            };
            foreach (var row in document.Applicants)
            {
                data.Applicants.Add(ToPrintRow(row, ApplicantNameWidth));
            }

            // In co-applicant mode `Respondents` stays empty with no placeholder row, so the form
            // shows no respondent line at all.
            if (!document.CoApplicant)
            {
                foreach (var row in document.Respondents)
                {
                    data.Respondents.Add(ToPrintRow(row, RespondentNameWidth));
                }
                // A non-co-applicant form always gets at least one respondent line, padded from
                // `ApplicationPartyRow.Empty`.
                if (data.Respondents.Count == 0)
                {
                    data.Respondents.Add(ToPrintRow(ApplicationPartyRow.Empty, RespondentNameWidth));
                }
            }
            // Unlike respondents, the blank applicant row is added whatever `CoApplicant` says.
            if (data.Applicants.Count == 0)
            {
                data.Applicants.Add(ToPrintRow(ApplicationPartyRow.Empty, ApplicantNameWidth));
            }
            return data;
        }

        /// <summary>
        /// Applicants and respondents differ only in the name width; every other column uses the
        /// shared constants.
        /// </summary>
        private static ApplicationPartyPrintRow ToPrintRow(ApplicationPartyRow row, int nameWidth)
        {
            return new ApplicationPartyPrintRow
            {
                Name = PaperBlank.Pad(row.Name, nameWidth),
                Gender = PaperBlank.Pad(row.Gender, GenderWidth),
                Nationality = PaperBlank.Pad(row.Nationality, NationalityWidth),
                Age = PaperBlank.Pad(row.Age, AgeWidth),
                Occupation = PaperBlank.Pad(row.Occupation, OccupationWidth),
                Contact = PaperBlank.Pad(row.Contact, ContactWidth),
                Address = PaperBlank.Pad(row.Address, AddressWidth)
            };
        }

        /// <summary>
        /// These defaults apply only to instances built directly; `From` overwrites `Title` and
        /// `Declaration` with the document's values.
        /// </summary>
        public string Title { get; set; } = "人民调解申请书";
        public string CaseNo { get; set; } = string.Empty;
        public List<ApplicationPartyPrintRow> Applicants { get; set; } = new();
        public List<ApplicationPartyPrintRow> Respondents { get; set; } = new();
        public string Facts { get; set; } = string.Empty;
        public string Request1 { get; set; } = string.Empty;
        public string Request2 { get; set; } = string.Empty;
        public string Request3 { get; set; } = string.Empty;
        public string ApplyDate { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public string Declaration { get; set; } = "人民调解委员会已将申请人民调解的相关规定告知我，现自愿申请人民调解委员会进行调解。";
    }

    public sealed class ApplicationPartyPrintRow
    {
        public string Name { get; set; } = string.Empty;
        public string Gender { get; set; } = string.Empty;
        public string Nationality { get; set; } = string.Empty;
        public string Age { get; set; } = string.Empty;
        public string Occupation { get; set; } = string.Empty;
        public string Contact { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
    }
}
