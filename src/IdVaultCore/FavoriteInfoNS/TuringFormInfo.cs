/*
 * A form entry that needs no prompt. Request returns true at once, and Apply shades the target
 * input yellow before handing over to the base Apply.
 */
using System;
using System.IO;
using System.Windows.Forms;

using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;
using MellaTor.IdVaultCore.SignOn;
using MellaTor.Web.IfacesEnumsStructsClasses;

namespace MellaTor.IdVaultCore.FavoriteInfoNS
{
    [Serializable]
    public class TuringFormInfo : FormInfo
    {
        public const char Code = 'a';

        #region Construction

        public TuringFormInfo(string answerElementXPath, string answer)
            : base(answerElementXPath, answer)
        {
        }

        #endregion

        #region Methods

        public override bool Request(IMellaTorHTMLDocument doc, string submitFormXPath, RemoteElementUI remoteUI, IWin32Window remoteUIOwner, string favoriteDisplayName)
        {
            return true;
        }

        public override void Apply(IMellaTorHTMLDocument doc, string submitFormXPath, bool isSecureSite, ref Exception bw)
        {
            IMellaTorHTMLElement inputElement = doc.XPathProcessor.GetElementByXPath(doc, submitFormXPath, ElementXPath);

            if (inputElement != null)
            {
                // The style attribute is cast straight to IHTMLStyle, so the found element must
                // expose a style object.
                IHTMLStyle style = (IHTMLStyle)inputElement.GetAttribute("style", 0);
                style.backgroundColor = "yellow";
            }

            // Runs whether or not the element was found, which leaves missing-element handling to
            // the base.
            base.Apply(doc, submitFormXPath, isSecureSite, ref bw);
        }

        /// <summary>
        /// Writes two lines: Code plus the XPath, then the value. With includeXPaths false, both
        /// lines carry nothing after the code, so the answer is not saved.
        /// </summary>
        public override void WriteToStream(StreamWriter sw, bool includeXPaths)
        {
            sw.Write(Code);
            if (includeXPaths)
                sw.Write(ElementXPath);
            sw.WriteLine();
            if (includeXPaths)
                sw.Write(ElementValue);
            sw.WriteLine();
        }

        #endregion
    }
}
