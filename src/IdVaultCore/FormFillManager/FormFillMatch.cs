/*
 * Describes how to match one data property against page elements and fill it in. The tag names and
 * input types to search are given as lists. A keyword predicate decides each candidate element.
 * The object also carries the matched elements, the text to fill and whether the property is
 * signature data.
 */
using System.Collections.Generic;

namespace MellaTor.IdVaultCore.FormFillManager
{
	public class FormFillMatch
	{
		/// <summary>
		/// Defaults limit the search to "input" tags of type "text". ElementList and
		/// DataForFillingForm stay null until a caller sets them.
		/// </summary>
		public FormFillMatch()
		{
			IsSignatureDataProperty = false;
			TagNameSearchList = new List<string>{"input"};
			InputTargetElementTypes = new List<string> { "text" };
			DataForFillingForm = null;
			ElementList = null;
		}

		public int DataPropertyId { get; set; }

		public bool IsSignatureDataProperty { get; set; }

		public List<string> TagNameSearchList { get; set; }

		public List<string> InputTargetElementTypes { get; set; }
		
		public List<DOMHTML.IMellaTorHTML.IMellaTorHTMLElement> ElementList { get; set; }

		public string DataForFillingForm { get; set; }
		public delegate bool ElementKeywordMatchDelegate(DOMHTML.IMellaTorHTML.IMellaTorHTMLElement element);
		public ElementKeywordMatchDelegate ElementKeywordMatch { get; set; }
	}
}
