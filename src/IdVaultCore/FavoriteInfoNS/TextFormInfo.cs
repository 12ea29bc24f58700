/*
 * A plain text field entry that adds a display name and a masked-value test to FormInfo. It also
 * stores a second XPath when built with the three-argument constructor.
 */
using System;
using System.Windows.Forms;


using MellaTor.IdVaultCore.DOMHTML;
using MellaTor.IdVaultCore.SignOn;
using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;

namespace MellaTor.IdVaultCore.FavoriteInfoNS
{
    [Serializable]
    public class TextFormInfo : FormInfo
    {
        public const char Code = 't';
        #region Fields

        readonly string answerElementXPath;

        #endregion

        #region Construction

        public TextFormInfo(string elementName, string elementValue) : base(elementName, elementValue) { }

        public TextFormInfo(string elementName, string elementValue, string answer) :
            base(elementName, elementValue)
        {
            answerElementXPath = answer;
        }

        #endregion

        public bool IsMasked
        {
            get
            {
                // A value counts as masked when it contains three asterisks in a row, such as
                // "ab***yz". A null or empty value is never masked.
                if (string.IsNullOrEmpty(ElementValue)) return false;
                if (ElementValue.Contains("***"))
                    return true;
                return false;
            }
        }

        public override string EmptyElementNameDisplayText
        {
            get { return "Text"; }
        }
    }
}
