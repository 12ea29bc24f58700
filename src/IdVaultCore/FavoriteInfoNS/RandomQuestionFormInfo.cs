/*
 * Stores the answer to a security question whose wording is read from the page at sign-on time.
 * Request shows that question through the remote UI delegate and keeps the reply as the value.
 * WriteToStream saves both XPaths and the answer.
 */
using System;
using System.IO;
using System.Web;
using System.Windows.Forms;

using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;

namespace MellaTor.IdVaultCore.FavoriteInfoNS
{
    [Serializable]
    public class RandomQuestionFormInfo : FormInfo
    {
        public const char Code = 'q';
        private readonly string questionElementXPath;

        public RandomQuestionFormInfo(string answerElementXPath, string answer, string questionElementXPath) :
            base(answerElementXPath, answer )
        {
            this.questionElementXPath = questionElementXPath;
        }

        public override bool Request(IMellaTorHTMLDocument doc, string submitFormXPath, RemoteElementUI remoteUI, 
                                    IWin32Window remoteUIOwner, string  favoriteDisplayName)
        {
            // A missing question element is reported as a field the site lacks.
            IMellaTorHTMLElement questionElement = doc.XPathProcessor.GetElementByXPath(doc, submitFormXPath, questionElementXPath);
            if (questionElement == null)
                throw new SignOn.SignOnOptionNotOnFormException("Could not find element: " + questionElementXPath);
            object retVal = remoteUI(GetType(), remoteUIOwner, favoriteDisplayName, questionElement.InnerText);
            // A null reply means no answer: false is returned and the stored value is kept.
            if (retVal == null)
                return false;
            
            // A reply that is not a string becomes null through the as cast.
            ElementValue = retVal as string;
            return true;
        }

        public override void WriteToStream(StreamWriter sw, bool includeXPaths)
        {
            sw.Write(Code);
            if (includeXPaths)
                sw.WriteLine(ElementXPath);
            else
                sw.WriteLine();

            // The question XPath goes on its own OptionalLineCode line, which is blank when
            // includeXPaths is false. The answer line is always written.
            sw.Write(OptionalLineCode); 
            if (includeXPaths)
                sw.WriteLine(questionElementXPath);
            else
                sw.WriteLine();

            sw.WriteLine(ElementValue);
        }
    }
}
