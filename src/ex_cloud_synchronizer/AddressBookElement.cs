/*
 * Holds one address book entry's display name, location and modification time and formats them
 * into a single line; ToString needs Url to be set.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;
using Android.Widget;
using System.Net.Http.Headers;
using Android.Graphics;

namespace ex_cloud_synchronizer
{
	public class AddressBookElement
	{
		public AddressBookElement()
		{
		}

		public string DisplayName
		{
			get;
			set;
		}

		public Uri Url
		{
			get;
			set;
		}

		public DateTime Modified
		{
			get;
			set;
		}

		public override string ToString()
		{
			return "Display Name: " + DisplayName + " Url: " + Url.ToString() + " Modified: " + Modified.ToShortDateString();
		}
	}
}
