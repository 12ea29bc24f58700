using System;
using System.Threading;
using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;

namespace MellaTor.IdVaultCore.FormFillManager
{
    /// <summary>
    /// Fills one kind of data into the fields of a page it recognises: it finds the fields, asks
    /// the vault program for the data and writes it into them.
    /// </summary>
    public interface IFormFiller
    {
        Type FillDataType { get; }

        FormFillMatch[] MatchObjects { get; }

        bool IsCandidateForFormFill(Uri uri);

        FormFillMatch FindMatchForElement(IMellaTorHTMLElement htmlElement);

        bool FindMatchesForDocument(IMellaTorHTMLDocument htmlDocument);

        bool RequestDataToFillForm(string systemEventName, out EventWaitHandle ewhDataReady, out int nMaxSecondsToWait);

        void FilloutForm(IMellaTorHTMLDocument htmlDocument, ref FormFillMatch[] matchesFilledSoFar);

        void LearnDataElement(IMellaTorHTMLElement htmlElement, string propertyName);
    }
}
