/*
 * Fills a memorable-word challenge on a sign-on form. Apply reads the page sentence that names the
 * wanted letters, and ParseWhichLetters turns it into 1-based positions. Apply then either writes
 * those letters into one text field or picks one letter in each of three select lists through
 * SelectLetter. Failures go back through the ref exception instead of being thrown, and they are
 * suppressed when the sentence XPath carries the @__optional='true' marker. WriteToStream saves
 * the XPaths and the word as a multi-line record headed by Code.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;
using MellaTor.IdVaultCore.SignOn;

namespace MellaTor.IdVaultCore.FavoriteInfoNS
{
    [Serializable]
    public class RandomLettersFormInfo : FormInfo
    {
        public const char Code = 'm';
        /// <summary>
        /// Locates either the text input that receives all chosen letters or the first of three
        /// select lists. selectXPath2 and selectXPath3 are read only in the select case.
        /// </summary>
        private readonly string textOrSelectXPath;
        private readonly string selectXPath2;
        private readonly string selectXPath3;

        public RandomLettersFormInfo(string whichLettersXPath, string memorableWordValue,
                                     string textOrSelectXPath, string selectXPath2, string selectXPath3) : 
            base(whichLettersXPath, memorableWordValue)
        {
            this.textOrSelectXPath = textOrSelectXPath;
            this.selectXPath2 = selectXPath2;
            this.selectXPath3 = selectXPath3;
        }

        public override void Apply(IMellaTorHTMLDocument doc, string submitFormXPath, bool isSecureSite, ref Exception bw)
        {
            // ElementXPath locates the sentence naming the wanted letters, and ElementValue holds
            // the memorable word itself.
            IMellaTorHTMLElement whichLettersElement = doc.XPathProcessor.GetElementByXPath(doc, submitFormXPath, ElementXPath);
            if (whichLettersElement == null)
            {
                // The XPath is lowercased before the optional test, so the marker matches in any
                // letter case. When it matches, the method returns with bw untouched.
                if (!ElementXPath.ToLower().Contains("@__optional='true'"))
                    bw = new SignOnOptionNotOnFormException("Could not find element: " + ElementXPath);
                return;
            }

            // Positions are 1-based, and the word length is passed so that "last" can become a
            // position.
            int[] lettersOfInterest = ParseWhichLetters(whichLettersElement.InnerText, ElementValue.Length);

            IMellaTorHTMLElement textOrSelectElement = doc.XPathProcessor.GetElementByXPath(doc, submitFormXPath, textOrSelectXPath);

            string letterOfInterest;

            if (textOrSelectElement == null)
            {
                if (!ElementXPath.ToLower().Contains("@__optional='true'"))
                    bw = new SignOnOptionNotOnFormException("Could not find text or select element: " + textOrSelectXPath);
                return;
            }

            //fill the info into the fields
            if (string.Compare(textOrSelectElement.TagName, "SELECT") == 0)
            {
                //it is a select element
                try
                {
                    // The tag test above is case-sensitive against "SELECT". Only the first three
                    // positions are used, one per list. Too few positions, a zero, or a position
                    // past the word length throws an index exception, which the catch below turns
                    // into a not-on-form error.
                    letterOfInterest = ElementValue[lettersOfInterest[0] - 1].ToString();

                    SelectLetter(textOrSelectElement, letterOfInterest, ref bw);
                    if (bw != null)
                        return;

                    // Each later list is looked up only after the previous letter was selected, so
                    // an earlier failure returns before later lists are touched.
                    textOrSelectElement = doc.XPathProcessor.GetElementByXPath(doc, submitFormXPath, selectXPath2);
                    if (textOrSelectElement == null)
                    {
                        if (!ElementXPath.ToLower().Contains("@__optional='true'"))
                            bw = new SignOnOptionNotOnFormException("Could not find select element: " + selectXPath2);
                        return;
                    }

                    letterOfInterest = ElementValue[lettersOfInterest[1] - 1].ToString();
                    SelectLetter(textOrSelectElement, letterOfInterest, ref bw);
                    if (bw != null)
                        return;

                    textOrSelectElement = doc.XPathProcessor.GetElementByXPath(doc, submitFormXPath, selectXPath3);
                    if (textOrSelectElement == null)
                    {
                        if (!ElementXPath.ToLower().Contains("@__optional='true'"))
                            bw = new SignOnOptionNotOnFormException("Could not find select element: " + selectXPath3);
                        return;
                    }

                    letterOfInterest = ElementValue[lettersOfInterest[2] - 1].ToString();
                    SelectLetter(textOrSelectElement, letterOfInterest, ref bw);
                    if (bw != null)
                        return;
                }
                catch (Exception)
                {
                    // Any exception raised inside the try block ends here, not only index errors.
                    if (!ElementXPath.ToLower().Contains("@__optional='true'"))
                        bw = new SignOnOptionNotOnFormException("Could find letter requested out of memeorable word: " + ElementXPath);
                    return;
                }
            }
            else
            {
                string element;
                try
                {
                    // Letters are joined in the order the sentence names them. For example, "enter
                    // the first, third and last letters" with the word "secret" gives positions 1,
                    // 3 and 6, and so the value "sct". A sentence with no matches leaves the value
                    // empty.
                    element = string.Empty;
                    foreach (int i in lettersOfInterest)
                        element = element + ElementValue[i - 1];
                }
                catch (Exception)
                {
                    if (!ElementXPath.ToLower().Contains("@__optional='true'"))
                        bw = new SignOnOptionNotOnFormException("Could find letter requested out of memeorable word: " + ElementXPath);
                    return;
                }

                // The attribute is set only after every position resolved, so a bad position
                // leaves the field unchanged.
                textOrSelectElement.SetAttribute("value", element, 0);
            }
        }


        /// <summary>
        /// Marks as selected the first option whose trimmed text equals the letter, ignoring case.
        /// If no option matches and the sentence XPath is not optional, it reports through bw,
        /// naming textOrSelectXPath.
        /// </summary>
        private void SelectLetter(IMellaTorHTMLElement textOrSelectElement, string letterOfInterest, ref Exception bw)
        {
            bool found = false;
            string testLetter;
            //Check that it is a choice

            foreach (IMellaTorHTMLElement choice in (IMellaTorHTMLElementCollection)textOrSelectElement.Children)
            {
                testLetter = choice.InnerText.Trim();

                if (string.Compare(testLetter, letterOfInterest, true) == 0)
                {
                    choice.SetAttribute("selected", "selected", 0);
                    found = true;
                    break;
                }
            }

            if (!found && !ElementXPath.ToLower().Contains("@__optional='true'"))
                bw = new SignOnOptionNotOnFormException(string.Format("Could not select '{0}' from site selection at {1}.", letterOfInterest, textOrSelectXPath));
        }


        /// <summary>
        /// Builds the pattern (\d+)|(\blast\b|\bfirst\b|...|\btenth\b) and returns one position per
        /// match, in order of appearance. A digit run is parsed as a number, so "2nd" yields 2. A
        /// word maps to its index in the ordinals list, which puts "first" at 1 and "tenth" at 10.
        /// The pattern is case-sensitive, so "First" does not match.
        /// </summary>
        private static int[] ParseWhichLetters(string whichLettersSentence, int numMemorableWordLetters)
        {
            //find "first","second","third" with word boundaries. return array in order
            //of apperance with their int value.
            string ordinalRegEx = "(\\d+)|(";
            List<string> ordinals = new List<string>(new string[] { "last", "first", "second", "third", "fourth", "fifth", "sixth", "seventh", "eighth", "ninth", "tenth" });
            foreach (string ordinal in ordinals)
                ordinalRegEx = ordinalRegEx + @"\b" + ordinal + @"\b|";
            ordinalRegEx = ordinalRegEx.Substring(0, ordinalRegEx.Length - 1) + ")";  // remove last "|"

            Regex regEx = new Regex(ordinalRegEx);
            MatchCollection matches = regEx.Matches(whichLettersSentence);
            int[] answers = new int[matches.Count];
            for (int i = 0; i < matches.Count; i++)
            {
                try
                {
                    answers[i] = int.Parse(matches[i].Value);
                }
                catch (FormatException)
                {
                    // int.Parse fails only on word matches, which land here. "last" sits at index
                    // 0 and is replaced by the word length, for example 8 for an eight-letter
                    // word.
                    answers[i] = ordinals.IndexOf(matches[i].Value);
                    if (answers[i] == 0)
                        answers[i] = numMemorableWordLetters;
                }
            }
            return answers;
        }
       

        public override string ToString()
        {
            // Shows the display name and the word, or the base's empty-value text when the word is
            // null or empty.
            return string.Format("{0} : {1}", EmptyElementNameDisplayText, string.IsNullOrEmpty(ElementValue) ? EmptyElementValueDisplayText : ElementValue);
        }

        public override string EmptyElementNameDisplayText
        {
            get { return "Memorable Word"; }
        }

        /// <summary>
        /// Writes five lines: Code plus the sentence XPath, then OptionalLineCode plus each of the
        /// three option XPaths, then the word. When includeXPaths is false, the sentence XPath and
        /// the second and third XPaths are left blank. The first text or select XPath and the word
        /// are written either way.
        /// </summary>
        public override void WriteToStream(StreamWriter sw, bool includeXPaths)
        {
            //WHICH_LETTERS_SENTENCE
            sw.Write(Code);
            if (includeXPaths)
                sw.WriteLine(ElementXPath);
            else
                sw.WriteLine();
            //SELECT_LETTER_1
            sw.Write(OptionalLineCode);
            sw.WriteLine(textOrSelectXPath);
            //SELECT_LETTER_2
            sw.Write(OptionalLineCode);
            if (includeXPaths)
                sw.WriteLine(selectXPath2);
            else
                sw.WriteLine();
            //SELECT_LETTER_3
            sw.Write(OptionalLineCode);
            if (includeXPaths)
                sw.WriteLine(selectXPath3);
            else
                sw.WriteLine();
            //value
            sw.WriteLine(ElementValue);
        }
    }
}
