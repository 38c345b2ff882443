/*
 * Ready-to-use mail builder that adds nothing to FluentMailBase.
 */
namespace FluentMail
{
	public class Mail : FluentMailBase
	{		
		public Mail()
		{
		}
	}
}
