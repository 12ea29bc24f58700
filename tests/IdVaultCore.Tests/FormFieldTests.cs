/*
 * Checks each FormInfo kind against a page with a single form. Apply writes a value into the
 * element its XPath names, and Request asks a RemoteElementUI callback for a value that is
 * missing. ProcessRecordingInfo reads back what the user left on the page. Depending on the call,
 * failures come back through the ref fault argument or as thrown exceptions. Path and Form build
 * XPaths from the live document, so they take the page's own XPath form. Further tests cover an
 * image pin pad and a favorite's options text, which is parsed, written back and merged.
 */
using System;
using System.Collections.Generic;
using MellaTor.IdVaultCore.DataStore;
using MellaTor.IdVaultCore.DOMHTML;
using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;
using MellaTor.IdVaultCore.DOMHTML.XPath;
using MellaTor.IdVaultCore.FavoriteInfoNS;
using MellaTor.IdVaultCore.SignOn;
using Xunit;

namespace IdVaultCore.Tests
{
    public class FormFieldTests
    {
        /// <summary>
        /// One form with every field kind, plus the prompt texts that the letters and question
        /// infos read.
        /// </summary>
        private static readonly string FieldsPage = Pages.Write("fields.html",
            "<form id='f' action='done.html'><input type='text' name='user'><input type='password' name='pass'>" +
            "<input type='checkbox' name='remember'><input type='radio' name='kind' value='a' checked><input type='radio' name='kind' value='b'>" +
            "<select name='state'><option>Alabama</option><option>Texas</option></select>" +
            "<p id='which'>Enter letters 1 and 3 of your word</p><p id='ninth'>Enter the first and ninth letters</p><input type='text' name='letters'>" +
            "<span id='question'>Name of your first pet?</span><input type='text' name='answer'>" +
            "<input type='text' name='captcha'><input type='submit' id='go' value='Go'></form>");

        /// <summary>
        /// An instance field, and xUnit builds a new class instance for each test, so every test
        /// gets its own freshly shown page and no clicks or values carry over.
        /// </summary>
        private readonly IMellaTorHTMLDocument doc = Pages.Show(FieldsPage).HTMLDocument;

        private IMellaTorHTMLElement Element(string name)
        {
            // Inputs are found by name; the prompt paragraphs and the span have only an id, so
            // they are found by id.
            return Pages.ByName(doc, name) ?? Pages.ById(doc, name);
        }

        private string Path(string name)
        {
            return doc.XPathProcessor.GetXPathFromElement(Element(name), true);
        }

        private string Form
        {
            // The XPath of the page's only form, passed as the form argument to every Apply and
            // Request.
            get { return doc.XPathProcessor.GetXPathFromElement(doc.Forms.item(0, 0) as IMellaTorHTMLElement); }
        }

        private void Apply(FormInfo info)
        {
            Exception fault = null;
            // Apply reports problems through fault instead of throwing, so fault must stay null
            // for the field to count as filled.
            info.Apply(doc, Form, false, ref fault);
            Assert.Null(fault);
        }

        [Fact]
        public void EachKindOfFieldIsFilledIntoThePage()
        {
            Apply(new TextFormInfo(Path("user"), "alice"));
            Apply(new PasswordFormInfo(Path("pass"), "s3cret"));
            // "on" ticks the box; an empty value clears it again further down.
            Apply(new CheckboxFormInfo(Path("remember"), "on"));
            // For radios the value picks the button carrying that value, here the second of the
            // two named kind.
            Apply(new RadioFormInfo(Path("kind"), "b"));
            Apply(new SelectFormInfo(Path("state"), "Texas"));
            // The prompt "letters 1 and 3" makes the info write letters 1 and 3 of "secret", s and
            // c, into the letters field.
            Apply(new RandomLettersFormInfo(Path("which"), "secret", Path("letters"), null, null));
            // Besides writing the answer, the captcha info gives the field a yellow background,
            // checked below.
            Apply(new TuringFormInfo(Path("captcha"), "XY12"));

            Assert.Equal("alice", HtmlUtil.GetAttribute(Element("user"), "value"));
            Assert.Equal("s3cret", HtmlUtil.GetAttribute(Element("pass"), "value"));
            // The checked state reads back as the strings "True" and "False".
            Assert.Equal("True", HtmlUtil.GetAttribute(Element("remember"), "checked"));
            List<string> kinds = new List<string>();
            foreach (IMellaTorHTMLElement radio in doc.GetElementsByName("kind"))
                kinds.Add(HtmlUtil.GetAttribute(radio, "checked"));
            Assert.Equal(new[] { "False", "True" }, kinds);
            Assert.Equal("Texas", HtmlUtil.GetAttribute(Element("state"), "value"));
            Assert.Equal("sc", HtmlUtil.GetAttribute(Element("letters"), "value"));
            Assert.Equal("XY12", HtmlUtil.GetAttribute(Element("captcha"), "value"));
            Assert.Equal("yellow", ((MellaTor.Web.IfacesEnumsStructsClasses.IHTMLStyle)Element("captcha").GetAttribute("style")).backgroundColor);

            Apply(new CheckboxFormInfo(Path("remember"), ""));
            Assert.Equal("False", HtmlUtil.GetAttribute(Element("remember"), "checked"));
            // Ordinal words work too: the first and ninth letters of "memorable" are m and e,
            // giving "me".
            Apply(new RandomLettersFormInfo(Path("ninth"), "memorable", Path("letters"), null, null));
            Assert.Equal("me", HtmlUtil.GetAttribute(Element("letters"), "value"));
        }

        [Fact]
        public void MissingFieldsAndValuesAreReportedUnlessOptional()
        {
            Exception fault = null;
            // An XPath that finds no element is reported as SignOnOptionNotOnFormException.
            new TextFormInfo(@"..\FORM[@id='f']\INPUT[@name='nobody']", "x").Apply(doc, Form, false, ref fault);
            Assert.IsType<SignOnOptionNotOnFormException>(fault);

            fault = null;
            // The __optional='true' predicate turns the same missing element into a silent skip.
            new TextFormInfo(@"..\FORM[@id='f']\INPUT[@name='nobody'|@__optional='true']", "x").Apply(doc, Form, false, ref fault);
            Assert.Null(fault);

            // fault is still null from the check above; with the third argument true, a null
            // password is reported as SignOnOptionNeededException.
            new PasswordFormInfo(Path("pass"), null).Apply(doc, Form, true, ref fault);
            Assert.IsType<SignOnOptionNeededException>(fault);

            fault = null;
            // A select value that no option carries counts as not on the form.
            new SelectFormInfo(Path("state"), "Utah").Apply(doc, Form, false, ref fault);
            Assert.IsType<SignOnOptionNotOnFormException>(fault);

            fault = null;
            // A radio XPath that finds no element also counts as not on the form.
            new RadioFormInfo(@"..\FORM[@id='f']\INPUT[@name='nobody'|@type='radio']", "a").Apply(doc, Form, false, ref fault);
            Assert.IsType<SignOnOptionNotOnFormException>(fault);

            fault = null;
            // A missing prompt element counts as not on the form, even though the letters field
            // exists.
            new RandomLettersFormInfo(@"..\FORM[@id='f']\P[@id='nobody']", "secret", Path("letters"), null, null).Apply(doc, Form, false, ref fault);
            Assert.IsType<SignOnOptionNotOnFormException>(fault);
        }

        [Fact]
        public void AFieldWithoutAValueAsksTheUserAndARecordingReadsThePage()
        {
            // There is no stored value, and the third path points at the span whose text is the
            // question.
            RandomQuestionFormInfo question = new RandomQuestionFormInfo(Path("answer"), null, Path("question"));
            // The callback answers "Rex" only for a RandomQuestionFormInfo whose prompt is the
            // span's text, and null otherwise.
            RemoteElementUI ui = (type, owner, favorite, prompt) => type == typeof(RandomQuestionFormInfo) && prompt == "Name of your first pet?" ? "Rex" : null;
            // Request reads the span text, passes it as the prompt and stores the answer in
            // ElementValue.
            Assert.True(question.Request(doc, Form, ui, null, "Bank"));
            Assert.Equal("Rex", question.ElementValue);
            // Without the question element, Request throws instead of asking.
            Assert.Throws<SignOnOptionNotOnFormException>(() => new RandomQuestionFormInfo(Path("answer"), null, @"..\FORM[@id='f']\SPAN[@id='nobody']").Request(doc, Form, ui, null, "Bank"));
            // A null answer from the callback makes Request return false.
            Assert.False(new TextFormInfo(Path("user"), null).Request(doc, Form, ui, null, "Bank"));
            Assert.Throws<HTMLDocumentRequiredException>(() => new SelectFormInfo(Path("state"), null).Request(null, Form, ui, null, "Bank"));

            // Recording starts here: the value typed into the page becomes the info's
            // ElementValue.
            Element("user").SetAttribute("value", "bob");
            PageInfo page = new PageInfo(new SubmitFormInfo(Form, string.Empty));
            TextFormInfo recorded = new TextFormInfo(Path("user"), string.Empty);
            Assert.True(recorded.ProcessRecordingInfo(doc, page, doc.XPathProcessor));
            Assert.Equal("bob", recorded.ElementValue);

            ((IMellaTorHTMLElement)doc.GetElementsByName("kind").item(1, 0)).Click();
            CheckboxFormInfo box = new CheckboxFormInfo(Path("remember"), null);
            RadioFormInfo kind = new RadioFormInfo(Path("kind"), null);
            Assert.True(box.ProcessRecordingInfo(doc, page, doc.XPathProcessor) && kind.ProcessRecordingInfo(doc, page, doc.XPathProcessor));
            // An unticked box records as an empty string and a ticked one as "on", the same values
            // Apply takes.
            Assert.Equal(string.Empty, box.ElementValue);
            Assert.Equal("b", kind.ElementValue);
            Element("remember").Click();
            Assert.True(box.ProcessRecordingInfo(doc, page, doc.XPathProcessor));
            Assert.Equal("on", box.ElementValue);
        }

        [Fact]
        public void AnImagePinPadIsRecordedAsPadPositionsAndReplayedAsClicks()
        {
            string keys = "<form id='p' action='x'><input type='password' name='pin' value='73'>";
            // Image i presses digit (i*3+1)%10, so k0 is 1, k2 is 7 and k4 is 3, and the digits
            // are not in image order.
            for (int i = 0; i < 10; i++)
                keys += "<img id='k" + i + "' onmouseup='press(\"" + (i * 3 + 1) % 10 + "\")'>";
            IMellaTorHTMLDocument pad = Pages.Show(Pages.Write("pad.html", keys + "</form>")).HTMLDocument;
            IXPath xpath = pad.XPathProcessor;
            string form = xpath.GetXPathFromElement(pad.Forms.item(0, 0) as IMellaTorHTMLElement);
            List<IMellaTorHTMLElement> images = new List<IMellaTorHTMLElement>();
            foreach (IMellaTorHTMLElement element in pad.All)
                if (element.Id != null && element.Id.StartsWith("k"))
                    images.Add(element);
            IMellaTorHTMLElement pin = Pages.ByName(pad, "pin");

            // The path to k0 becomes a template, with {num} standing in for the image index.
            INGImagePinPadFormInfo info = new INGImagePinPadFormInfo(xpath.GetXPathFromElement(images[0], true).Replace("k0", "k{num}"), null, null);
            // The pin field holds 73; digit 7 is on image k2 and digit 3 on k4, so the password is
            // recorded as the positions "24".
            Assert.Equal("24", info.GetPassword(pad, xpath, form, pin));

            List<string> clicked = new List<string>();
            foreach (IMellaTorHTMLElement image in images)
            {
                string id = image.Id;
                // Each handler is replaced by a delegate that logs which image was clicked.
                image.SetAttribute("onmouseup", (Action)(() => clicked.Add(id)));
            }
            info.ElementValue = "24";
            Exception fault = null;
            info.Apply(pad, form, true, ref fault);
            Assert.Null(fault);
            // Replaying "24" clicks k2 and then k4, in digit order.
            Assert.Equal(new[] { "k2", "k4" }, clicked);

            // A template that matches no image fails with SignOnOptionNotOnFormException, whether
            // the third argument is true or false.
            INGImagePinPadFormInfo missing = new INGImagePinPadFormInfo(info.ElementXPath.Replace("'k{num}'", "'x{num}'"), null, null);
            missing.ElementValue = "1";
            missing.Apply(pad, form, true, ref fault);
            Assert.IsType<SignOnOptionNotOnFormException>(fault);
            fault = null;
            missing.Apply(pad, form, false, ref fault);
            Assert.IsType<SignOnOptionNotOnFormException>(fault);
        }

        [Fact]
        public void AFavoritesFieldsAreWrittenToItsOptionsAndReadBack()
        {
            // Each field is a type letter and an XPath, followed by its value. "+" lines add extra
            // paths to the field before them, and "#" lines hold settings. Here g is the submit
            // form, t text, p password, q a question with its prompt path, and m random letters
            // with the letters path.
            string options = string.Join("\n", new[]
            {
                "g" + Form, "",
                "t" + Path("user"), "alice",
                "p" + Path("pass"), "s3cret",
                "q" + Path("answer"), "+" + Path("question"), "Rex",
                "m" + Path("which"), "+" + Path("letters"), "+", "+", "secret",
                "#needs=2", "#trivial=0"
            });
            FavoriteInfo favorite = new FavoriteInfo("http://bank.example.com/", options, SiteInfo.SignOnNeeds.none, "Bank", new DatabaseId("1768"));

            Assert.True(MellaTor.IdVaultCore.Utils.Misc.IsNewOptionsFormat(options));
            // needs=2 reads back as SignOnNeeds.cookies and turns on DeleteCookies; trivial=0
            // makes IsTrivial false.
            Assert.Equal(SiteInfo.SignOnNeeds.cookies, FavoriteInfo.NeedsFromOptions(options));
            Assert.True(favorite.DeleteCookies);
            Assert.False(favorite.IsTrivial);
            // Infos keep the order of the options and leave out the g line, which becomes the
            // page's submit info.
            Assert.Equal(new[] { typeof(TextFormInfo), typeof(PasswordFormInfo), typeof(RandomQuestionFormInfo), typeof(RandomLettersFormInfo) },
                favorite.CurrentPage.Infos.ConvertAll(i => i.GetType()).ToArray());
            Assert.Equal("s3cret", favorite.CurrentPage.Infos[1].ElementValue);

            // Written out with ToOptions(true) and parsed again, the favorite reads as trivial but
            // keeps every path, every value and the submit form.
            FavoriteInfo again = new FavoriteInfo("http://bank.example.com/", favorite.ToOptions(true), SiteInfo.SignOnNeeds.none, "Bank", new DatabaseId("1768"));
            Assert.True(again.IsTrivial);
            Assert.Equal(favorite.CurrentPage.Infos.ConvertAll(i => i.ElementXPath + "=" + i.ElementValue), again.CurrentPage.Infos.ConvertAll(i => i.ElementXPath + "=" + i.ElementValue));
            Assert.Equal(Form, again.CurrentPage.SubmitFormInfo.ElementXPath);

            string layout = string.Join("\n", new[] { "g" + Form, "", "t" + Path("user"), "", "p" + Path("pass"), "", "q" + Path("answer"), "+" + Path("question"), "", "m" + Path("which"), "+" + Path("letters"), "+", "+", "" });
            // Merge takes a layout with empty values and returns a favorite with the stored values
            // filled in.
            FavoriteInfo merged = favorite.Merge(layout);
            Assert.Equal("alice", merged.CurrentPage.Infos[0].ElementValue);
            // A layout holding only the text field does not match, so Merge returns null.
            Assert.Null(favorite.Merge("g" + Form + "\n\nt" + Path("user") + "\n"));
        }
    }
}
