/*
 * Holds a site account's sign-on pages and the flags that steer signing on, and converts them to
 * and from the options text the vault stores. The constructor parses the pages and the #needs and
 * #trivial settings from that text, and ToOptions writes them back in the same line layout. Merge
 * carries this favorite's field values onto another page layout. A cursor over the pages, moved by
 * NextPage, tells the sign-on which page it is on, and Dispose releases the fields that hold
 * resources.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

using MellaTor.IdVaultCore.DataStore;

namespace MellaTor.IdVaultCore.FavoriteInfoNS
{
    /// <summary>
    /// A site account the vault signs on to, with its sign-on pages. Its options hold the pages as
    /// lines: each page starts with its submit line (SubmitFormInfo.Code, or
    /// SignOnExceptionFormInfo.Code, then the XPath; then the value), followed by the lines its
    /// fields write (FormInfo.WriteToStream). Settings follow as "#needs=N" and "#trivial=0|1".
    /// </summary>
    [Serializable]
    public class FavoriteInfo : SiteInfo, IDisposable
    {
        /// <summary>
        /// ReadSetting matches these keys only at the start of a line, and a '#' at the start keeps
        /// ReadPages from treating them as fields.
        /// </summary>
        private const string NeedsSetting = "#needs=";
        private const string TrivialSetting = "#trivial=";

        private readonly List<PageInfo> pages = new List<PageInfo>();
        /// <summary>
        /// Starts at 0, and NextPage never moves it past the last page.
        /// </summary>
        private int currentPage;

        /// <summary>
        /// The delegate is not serialized, so after deserialization it is null until it is set
        /// again.
        /// </summary>
        [NonSerialized]
        private RemoteElementUI remoteElementUI;

        public FavoriteInfo(string signOnUri, string options, SignOnNeeds needs, string displayName, DatabaseId databaseId)
        {
            SignOnUri = signOnUri;
            DisplayName = displayName;
            DatabaseId = databaseId;
            Option = options;
            // Bitwise OR of the passed needs and the stored ones; for example, passed 1 and
            // "#needs=2" give 3.
            Needs = needs | NeedsFromOptions(options);
            // Only the exact text "0" makes the favorite non-trivial, so null options or a missing
            // setting leave it trivial.
            IsTrivial = ReadSetting(options, TrivialSetting) != "0";
            // This throws FormatException on an unknown field code, and the constructor lets it
            // through.
            pages.AddRange(ReadPages(options));
        }

        #region Pages

        public List<PageInfo> Pages
        {
            get { return pages; }
        }

        /// <summary>
        /// The page being signed on; null for a favorite without pages.
        /// </summary>
        public PageInfo CurrentPage
        {
            get { return currentPage < pages.Count ? pages[currentPage] : null; }
        }

        public bool HasMorePages
        {
            get { return currentPage + 1 < pages.Count; }
        }

        public void NextPage()
        {
            // On the last page, or with no pages, the cursor stays where it is.
            if (HasMorePages)
                currentPage++;
        }

        #endregion

        public bool GrabWindow
        {
            get { return (Needs & SignOnNeeds.grabWindow) != 0; }
        }

        public bool DeleteCookies
        {
            get { return (Needs & SignOnNeeds.cookies) != 0; }
        }

        public RemoteElementUI RemoteElementUI
        {
            get { return remoteElementUI; }
            set { remoteElementUI = value; }
        }

        #region Options

        /// <summary>
        /// The options that keep this favorite: its pages, its needs, and whether it is trivial.
        /// </summary>
        public string ToOptions(bool trivial)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // UTF8Encoding(false) writes no byte-order mark, so the returned text does not
                // start with U+FEFF.
                StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false));
                writer.NewLine = "\n";
                foreach (PageInfo page in pages)
                {
                    // The submit line comes before the fields so that ReadPages starts a new page
                    // there.
                    if (page.SubmitFormInfo != null)
                        page.SubmitFormInfo.WriteToStream(writer, true);
                    foreach (FormInfo info in page.Infos)
                        info.WriteToStream(writer, true);
                }
                // Needs is written as unsigned decimal, which NeedsFromOptions reads back.
                writer.WriteLine(NeedsSetting + ((uint)Needs).ToString(CultureInfo.InvariantCulture));
                // Writes the argument, not IsTrivial.
                writer.WriteLine(TrivialSetting + (trivial ? "1" : "0"));
                writer.Flush();
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// The needs that options keep; none when they keep none.
        /// </summary>
        public static SignOnNeeds NeedsFromOptions(string options)
        {
            uint needs;
            string value = ReadSetting(options, NeedsSetting);
            // A missing setting, text that is not a number, or a negative number all give none.
            return value != null && uint.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out needs)
                ? (SignOnNeeds)needs : SignOnNeeds.none;
        }

        /// <summary>
        /// This favorite with the pages of options (a site's own layout): each field of those
        /// pages takes the value of this favorite's field of the same kind at the same place. Null
        /// when options hold no pages or a field has no counterpart here.
        /// </summary>
        public FavoriteInfo Merge(string options)
        {
            List<PageInfo> merged;
            try
            {
                merged = ReadPages(options);
            }
            catch (Exception)
            {
                // ReadPages throws FormatException for an unknown field code, and that case ends
                // here.
                return null;
            }
            // The layouts must have the same number of pages, the same number of fields on each
            // page (244), and the same field type at each position (248).
            if (merged.Count == 0 || merged.Count != pages.Count)
                return null;

            for (int p = 0; p < merged.Count; p++)
            {
                List<FormInfo> mine = pages[p].Infos;
                List<FormInfo> theirs = merged[p].Infos;
                if (mine.Count != theirs.Count)
                    return null;
                for (int i = 0; i < theirs.Count; i++)
                {
                    if (mine[i].GetType() != theirs[i].GetType())
                        return null;
                    // The parsed field keeps its own XPath and takes this favorite's value; for
                    // example, this favorite's text field "bob" fills the text field at the same
                    // position in the other layout.
                    theirs[i].ElementValue = mine[i].ElementValue;
                }
            }

            // Null options give no pages and make IsTrivial true, so the next lines restore Option
            // and IsTrivial. The result keeps this favorite's Option text, while its pages come
            // from the argument.
            FavoriteInfo result = new FavoriteInfo(SignOnUri, null, Needs, DisplayName, DatabaseId);
            result.Option = Option;
            result.IsTrivial = IsTrivial;
            result.pages.AddRange(merged);
            return result;
        }

        private static string ReadSetting(string options, string setting)
        {
            if (string.IsNullOrEmpty(options))
                return null;
            // The first matching line wins, and Trim removes any '\r' left by CRLF text.
            foreach (string line in options.Split('\n'))
            {
                if (line.StartsWith(setting, StringComparison.Ordinal))
                    return line.Substring(setting.Length).Trim();
            }
            return null;
        }

        /// <summary>
        /// Reads the pages of options; options that do not start with a submit line hold none.
        /// </summary>
        private static List<PageInfo> ReadPages(string options)
        {
            List<PageInfo> result = new List<PageInfo>();
            if (string.IsNullOrEmpty(options))
                return result;

            // CRLF is normalised so that no value or XPath keeps a trailing '\r'.
            string[] lines = options.Replace("\r\n", "\n").Split('\n');
            int index = 0;
            while (index < lines.Length)
            {
                // Leading tabs are removed only from the code line; the '+' lines and value lines
                // are read as they are.
                string line = lines[index].TrimStart('\t');
                if (line.Length == 0 || line[0] == '#')
                {
                    index++;
                    continue;
                }

                // A field takes a code-and-XPath line, zero or more '+' lines, and then a value
                // line; for example, "g//form[1]" followed by an empty line gives a page whose
                // submit XPath is "//form[1]" and whose value is empty.
                char code = line[0];
                string xpath = line.Substring(1);
                List<string> extraXPaths = new List<string>();
                index++;
                while (index < lines.Length && lines[index].Length > 0 && lines[index][0] == FormInfo.OptionalLineCode)
                {
                    extraXPaths.Add(lines[index].Substring(1));
                    index++;
                }
                // The value line is consumed even when it is blank or starts with '#'. At the end
                // of the text the value is empty.
                string value = index < lines.Length ? lines[index] : string.Empty;
                index++;

                if (code == SubmitFormInfo.Code || code == SignOnExceptionFormInfo.Code)
                {
                    // SignOnExceptionFormInfo derives from SubmitFormInfo, so PageInfo accepts
                    // either kind as the page's submit element.
                    result.Add(new PageInfo(code == SubmitFormInfo.Code ? new SubmitFormInfo(xpath, value) : new SignOnExceptionFormInfo(xpath, value)));
                    continue;
                }
                if (result.Count == 0)
                    return new List<PageInfo>();

                result[result.Count - 1].Infos.Add(CreateFormInfo(code, xpath, value, extraXPaths));
            }
            return result;
        }

        private static FormInfo CreateFormInfo(char code, string xpath, string value, List<string> extraXPaths)
        {
            // These stay null when the field had no '+' lines, and extra lines beyond those a kind
            // uses are ignored.
            string extra1 = extraXPaths.Count > 0 ? extraXPaths[0] : null;
            switch (code)
            {
                case TextFormInfo.Code: return new TextFormInfo(xpath, value);
                case PasswordFormInfo.Code: return new PasswordFormInfo(xpath, value);
                case CheckboxFormInfo.Code: return new CheckboxFormInfo(xpath, value);
                case RadioFormInfo.Code: return new RadioFormInfo(xpath, value);
                case SelectFormInfo.Code: return new SelectFormInfo(xpath, value);
                case TuringFormInfo.Code: return new TuringFormInfo(xpath, value);
                case INGImagePinPadFormInfo.Code: return new INGImagePinPadFormInfo(xpath, value, extra1);
                case RandomQuestionFormInfo.Code: return new RandomQuestionFormInfo(xpath, value, extra1);
                case RandomLettersFormInfo.Code:
                    return new RandomLettersFormInfo(xpath, value, extra1,
                        extraXPaths.Count > 1 ? extraXPaths[1] : null, extraXPaths.Count > 2 ? extraXPaths[2] : null);
                default:
                    // The constructor passes this exception on to its caller, and Merge turns it
                    // into null.
                    throw new FormatException("Unknown field code '" + code + "' in the favorite's options.");
            }
        }

        #endregion

        public void Dispose()
        {
            // Only the fields are checked for IDisposable; each page's submit element is not.
            foreach (PageInfo page in pages)
            {
                foreach (FormInfo info in page.Infos)
                {
                    IDisposable disposable = info as IDisposable;
                    if (disposable != null)
                        disposable.Dispose();
                }
            }
        }
    }
}
