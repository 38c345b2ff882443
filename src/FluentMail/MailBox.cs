/*
 * IMailBox holder whose constructors chain, so an omitted display name stays null.
 */
using System.Text;

namespace FluentMail {
	public class MailBox : IMailBox {
		#region IMailBox Members

		public string DisplayName { get; set; }
		public Encoding DisplayNameEncoding { get; set; }
		public string Address { get; set; }

		#endregion

		/// <summary>
		/// The encoding starts as Encoding.Default, the platform default, and only the
		/// three-argument constructor replaces it.
		/// </summary>
		public MailBox( string address ) {
			Address             = address;
			DisplayNameEncoding = Encoding.Default;
		}

		public MailBox( string address, string displayName ) : this( address ) {
			DisplayName = displayName;
		}

		public MailBox( string address, string displayName, Encoding displayNameEncoding )
			: this( address, displayName ) {
			DisplayNameEncoding = displayNameEncoding;
		}
	}
}
