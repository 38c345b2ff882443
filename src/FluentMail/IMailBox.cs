/*
 * Describes one email address with an optional display name and its encoding.
 */
using System.Text;

namespace FluentMail {
	public interface IMailBox {
		string DisplayName { get; set; }
		Encoding DisplayNameEncoding { get; set; }
		string Address { get; set; }
	}
}
