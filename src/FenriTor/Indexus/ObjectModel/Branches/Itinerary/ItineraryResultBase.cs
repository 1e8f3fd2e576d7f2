using System.Collections.Generic;
using System.Net;
using System.Text;
using FenriTor.Indexus.ObjectModel.Basic.Flight;

namespace FenriTor.Indexus.ObjectModel.Branches.Itinerary {
	/// <summary>
	/// One itinerary a merchant offers, or a merchant's placeholder until its first one arrives.
	/// </summary>
	public class ItineraryResultBase {
		/// <summary>False for a placeholder.</summary>
		public bool HasResults { get; set; }

		/// <summary>Outward segments.</summary>
		public List<Basic.Flight.Flight> FareDestinationTo { get; set; }

		/// <summary>Return segments.</summary>
		public List<Basic.Flight.Flight> FareDestinationBack { get; set; }

		/// <summary>The price.</summary>
		public FareComponent FareComponent { get; set; }

		/// <summary>The affiliate path of the merchant's template.</summary>
		public string AffiliatePath { get; set; }

		/// <summary>What sends the user on to the merchant's offer.</summary>
		public RedirectData RedirectData { get; } = new RedirectData();

		/// <summary>The search's session.</summary>
		public string UserSessionId { get; set; }

		/// <summary>The merchant.</summary>
		public int MerchantID { get; set; }

		/// <summary>The merchant's template.</summary>
		public int TemplateID { get; set; }

		/// <summary>"out: segment, ...; back: segment, ...; total: amount CODE".</summary>
		public override string ToString() {
			StringBuilder text = new StringBuilder("out: ");
			text.Append(FareDestinationTo == null ? string.Empty : string.Join(", ", FareDestinationTo));
			if (FareDestinationBack != null && FareDestinationBack.Count > 0)
				text.Append("; back: ").Append(string.Join(", ", FareDestinationBack));
			text.Append("; total: ").Append(FareComponent == null ? null : FareComponent.FareAmountTotal);
			return text.ToString();
		}
	}

	/// <summary>
	/// The request that leads the user to the merchant's offer.
	/// </summary>
	public class RedirectData {
		/// <summary>URL to open.</summary>
		public string Path { get; set; }

		/// <summary>Form data to post to it.</summary>
		public string DataToPost { get; set; }

		/// <summary>Cookies of the merchant's session.</summary>
		public CookieCollection CookieCollection { get; set; }
	}
}
