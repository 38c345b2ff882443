/*
 * Builds and sends an email through a fluent chain. Each setter writes into one MailConfiguration
 * instance and returns this, so calls can be chained in any order before Send or SendAsync. A send
 * first runs MailConfiguration.Validate. GetSmtpServer then turns the transport settings into an
 * SmtpClient, and GetMailMessage copies sender, recipients, body, attachments, views and headers
 * into a new MailMessage. Nothing is reset after sending, so recipients, attachments and views
 * keep piling up across sends on the same instance unless the Clear methods are used. Both
 * builders are virtual, so a derived class can adjust the client or message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Collections.Specialized;

namespace FluentMail
{
	public abstract class FluentMailBase : IFluentMail
	{
		/// <summary>
		/// Holds every setting gathered by the fluent calls; the reference is readonly, but its
		/// contents change with each call.
		/// </summary>
		protected readonly MailConfiguration Configuration;
		
		protected FluentMailBase()
		{
			Configuration = new MailConfiguration();
		}

		#region IFluentMail Members

		public virtual IFluentMail Html( IMessageTemplate template )
		{
			// When a template is set, GetMailMessage renders it and ignores Text, so a template
			// wins over any Html(string) or Text(string) call.
			Configuration.Template = template;
			AsHtml();
			return this;
		}

		public IFluentMail Html( string html )
		{
			Configuration.Text = html;
			AsHtml();
			return this;
		}

		public IFluentMail Text( IMessageTemplate template )
		{
			Configuration.Template = template;
			AsText();
			return this;
		}

		public virtual IFluentMail Text( string text )
		{
			Configuration.Text = text;
			AsText();
			return this;
		}

		public virtual IFluentMail From( IMailBox from )
		{
			Configuration.From = from;
			return this;
		}

		/// <summary>
		/// Casts back to the list made in the MailConfiguration constructor, because the property
		/// is exposed only as IEnumerable; the list keeps duplicate addresses.
		/// </summary>
		public virtual IFluentMail To( IMailBox to )
		{
			( ( IList<IMailBox> )Configuration.To ).Add( to );
			return this;
		}

		/// <summary>
		/// AddRange throws ArgumentNullException if an explicit null array is passed; an empty
		/// array adds nothing.
		/// </summary>
		public virtual IFluentMail To( params IMailBox[] to )
		{
			( ( List<IMailBox> )Configuration.To ).AddRange( to );
			return this;
		}

		public virtual IFluentMail To( IEnumerable<IMailBox> to )
		{
			( ( List<IMailBox> )Configuration.To ).AddRange( to );
			return this;
		}

		public virtual IFluentMail Cc( IMailBox cc )
		{
			( ( IList<IMailBox> )Configuration.Cc ).Add( cc );
			return this;
		}

		public virtual IFluentMail Cc( params IMailBox[] cc )
		{
			( ( List<IMailBox> )Configuration.Cc ).AddRange( cc );
			return this;
		}

		public virtual IFluentMail Cc( IEnumerable<IMailBox> cc )
		{
			( ( List<IMailBox> )Configuration.Cc ).AddRange( cc );
			return this;
		}

		public virtual IFluentMail Bcc( IMailBox bcc )
		{
			( ( IList<IMailBox> )Configuration.Bcc ).Add( bcc );
			return this;
		}

		public virtual IFluentMail Bcc( params IMailBox[] bcc )
		{
			( ( List<IMailBox> )Configuration.Bcc ).AddRange( bcc );
			return this;
		}

		public virtual IFluentMail Bcc( IEnumerable<IMailBox> bcc )
		{
			( ( List<IMailBox> )Configuration.Bcc ).AddRange( bcc );
			return this;
		}

		/// <summary>
		/// Lets the builder be reused for other recipients; Validate fails again until a new To is
		/// added.
		/// </summary>
		public virtual IFluentMail ClearToRecipients()
		{
			( ( IList<IMailBox> )Configuration.To ).Clear();
			return this;
		}

		public virtual IFluentMail ClearCcRecipients()
		{
			( ( IList<IMailBox> )Configuration.Cc ).Clear();
			return this;
		}

		public virtual IFluentMail ClearBccRecipients()
		{
			( ( IList<IMailBox> )Configuration.Bcc ).Clear();
			return this;
		}

		public virtual IFluentMail Subject( string subject )
		{
			Configuration.Subject = subject;
			return this;
		}

		public virtual IFluentMail SmtpServer( string server )
		{
			Configuration.SmtpServer = server;
			return this;
		}

		/// <summary>
		/// Any non-null credentials set here also make GetSmtpServer turn off
		/// UseDefaultCredentials.
		/// </summary>
		public virtual IFluentMail Credentials( string userName, string password )
		{
			Configuration.Credentials = new NetworkCredential( userName, password );
			return this;
		}

		public virtual IFluentMail Credentials( string userName, string password, string domain )
		{
			Configuration.Credentials = new NetworkCredential( userName, password, domain );
			return this;
		}

		public IFluentMail Credentials( ICredentialsByHost credentials )
		{
			Configuration.Credentials = credentials;
			return this;
		}

		public virtual IFluentMail WithSsl()
		{
			Configuration.Ssl = true;
			return this;
		}

		public virtual IFluentMail WithoutSsl()
		{
			Configuration.Ssl = false;
			return this;
		}

		/// <summary>
		/// Stored as nullable, so the SmtpClient keeps its own delivery method unless one is chosen
		/// here; Port and Timeout work the same way.
		/// </summary>
		public virtual IFluentMail DeliveryMethod( SmtpDeliveryMethod deliveryMethod )
		{
			Configuration.DeliveryMethod = deliveryMethod;
			return this;
		}

		public virtual IFluentMail Port( int port )
		{
			Configuration.Port = port;
			return this;
		}

		/// <summary>
		/// The constructor already sets Normal and this takes a non-null value, so a priority is
		/// always copied onto the message.
		/// </summary>
		public virtual IFluentMail Priority( MailPriority priority )
		{
			Configuration.Priority = priority;
			return this;
		}

		public virtual IFluentMail WithAttachment( Attachment attachment )
		{
			( ( IList<Attachment> )Configuration.Attachments ).Add( attachment );
			return this;
		}

		public virtual IFluentMail WithAttachment( IEnumerable<Attachment> attachments )
		{
			foreach ( Attachment attachment in attachments )
			{
				( ( IList<Attachment> )Configuration.Attachments ).Add( attachment );
			}
			return this;
		}

		public virtual IFluentMail SubjectEncoding( Encoding encoding )
		{
			Configuration.SubjectEncoding = encoding;
			return this;
		}

		public virtual IFluentMail DeliveryNotificationOptions( DeliveryNotificationOptions options )
		{
			Configuration.DeliveryNotificationOptions = options;
			return this;
		}

		/// <summary>
		/// NameValueCollection.Add joins repeated names: WithHeader("X-Tag","a") then
		/// WithHeader("X-Tag","b") stores "a,b", which GetMailMessage reads back as one value.
		/// </summary>
		public virtual IFluentMail WithHeader( string name,	string value)
		{
			Configuration.Headers.Add( name, value );
			return this;
		}

		public virtual IFluentMail WithHeader( KeyValuePair<string,string> header )
		{
			return WithHeader( header.Key, header.Value );
		}

		public virtual IFluentMail WithHeader( NameValueCollection headers )
		{
			Configuration.Headers.Add( headers );
			return this;
		}

		public virtual IFluentMail HeadersEncoding( Encoding encoding )
		{
			Configuration.HeadersEncoding = encoding;
			return this;
		}

		/// <summary>
		/// The template is rendered at once through ToString, so its text, data and delimiters must
		/// be set before this call; a template with no data throws InvalidTemplateException here.
		/// </summary>
		public virtual IFluentMail WithAlternateView( IMessageTemplate content )
		{
			return WithAlternateView( content, new ContentType( "text/plain" ) );
		}

		public virtual IFluentMail WithAlternateView( IMessageTemplate content, ContentType mimeType )
		{
			var view = AlternateView.CreateAlternateViewFromString( content.ToString(), mimeType );
			( ( IList<AlternateView> )Configuration.AlternateViews ).Add( view );
			return this;
		}

		public virtual IFluentMail WithAlternateView( IEnumerable<IMessageTemplate> views )
		{
			foreach ( IMessageTemplate view in views )
			{
				WithAlternateView( view );
			}
			return this;
		}

		public virtual IFluentMail WithAlternateView( IEnumerable<IMessageTemplate> views, ContentType mimeType )
		{
			foreach ( IMessageTemplate view in views )
			{
				WithAlternateView( view, mimeType );
			}
			return this;
		}

		public virtual IFluentMail WithAlternateView( string content )
		{
			return WithAlternateView( content, new ContentType( "text/plain" ) );
		}

		public virtual IFluentMail WithAlternateView( string content, ContentType mimeType )
		{
			var view = AlternateView.CreateAlternateViewFromString( content, mimeType );
			( ( IList<AlternateView> )Configuration.AlternateViews ).Add( view );
			return this;
		}

		public virtual IFluentMail WithAlternateView( IEnumerable<string> views )
		{
			foreach ( string view in views )
			{
				WithAlternateView( view );
			}
			return this;
		}

		public virtual IFluentMail WithAlternateView( IEnumerable<string> views, ContentType mimeType )
		{
			foreach ( string view in views )
			{
				WithAlternateView( view, mimeType );
			}
			return this;
		}

		public virtual IFluentMail WithAlternateView( AlternateView view )
		{
			( ( IList<AlternateView> )Configuration.AlternateViews ).Add( view );
			return this;
		}

		public virtual IFluentMail WithAlternateView( IEnumerable<AlternateView> views )
		{
			foreach ( AlternateView view in views )
			{
				WithAlternateView( view );
			}
			return this;
		}

		public virtual IFluentMail BodyEncoding( Encoding encoding )
		{
			Configuration.BodyEncoding = encoding;
			return this;
		}

		/// <summary>
		/// Only flips BodyHtml, so the last of AsHtml or AsText called decides how the body is
		/// sent, whatever content was given.
		/// </summary>
		public virtual IFluentMail AsHtml()
		{
			Configuration.BodyHtml = true;
			return this;
		}

		public virtual IFluentMail AsText()
		{
			Configuration.BodyHtml = false;
			return this;
		}

		public IFluentMail WithCertificate( X509Certificate certificate )
		{
			( ( IList<X509Certificate> )Configuration.SecurityCertificates ).Add( certificate );
			return this;
		}

		public IFluentMail WithCertificates( IEnumerable<X509Certificate> certificates )
		{
			foreach ( X509Certificate certificate in certificates )
			{
				( ( IList<X509Certificate> )Configuration.SecurityCertificates ).Add( certificate );
			}
			return this;
		}

		/// <summary>
		/// IPAddress.Parse accepts only a literal address, so a DNS name throws FormatException; a
		/// Host value later overrides the name given to SmtpServer.
		/// </summary>
		public IFluentMail Host( string ipAddress )
		{
			Configuration.Host = IPAddress.Parse( ipAddress );
			return this;
		}

		public IFluentMail Host( IPAddress address )
		{
			Configuration.Host = address;
			return this;
		}

		public IFluentMail PickupDirectoryLocation( string location )
		{
			Configuration.PickupDirectoryLocation = location;
			return this;
		}

		public IFluentMail SmtpTargetName( string name )
		{
			Configuration.SmtpTargetName = name;
			return this;
		}

		public IFluentMail Timeout( int milliseconds )
		{
			Configuration.Timeout = milliseconds;
			return this;
		}

		/// <summary>
		/// Validation errors are joined with "|", so a builder with no body and no From reports two
		/// messages in one exception. The using block disposes the message after the synchronous
		/// send, which with MailMessage also disposes its attachments and views.
		/// </summary>
		public void Send()
		{
			IEnumerable<string> messages;
			if ( !Configuration.Validate( out messages ) )
			{
				throw new InvalidEmailMessageConfigurationException( string.Join( "|", messages.ToArray() ) );
			}

			SmtpClient smtp = GetSmtpServer();
			using ( MailMessage message = GetMailMessage() )
			{
				smtp.Send( message );
			}
		}

		/// <summary>
		/// Starts the send without a callback; the returned client lets the caller watch or cancel
		/// it.
		/// </summary>
		public SmtpClient SendAsync()
		{
			return SendAsync( null );
		}

		public SmtpClient SendAsync( SendCompletedEventHandler completedAction )
		{
			IEnumerable<string> messages;
			if ( !Configuration.Validate( out messages ) )
			{
				throw new InvalidEmailMessageConfigurationException( string.Join( "|", messages.ToArray() ) );
			}
			SmtpClient smtp = GetSmtpServer();
			MailMessage message = GetMailMessage();
			// The message must outlive this call, so it is disposed from SendCompleted rather than
			// a using block; handlers run in the order added, so disposal happens before
			// completedAction runs.
			smtp.SendCompleted += ( sender, e ) => message.Dispose();
			if ( completedAction != null )
			{
				smtp.SendCompleted += completedAction;
			}
			// completedAction is also passed as the user token, so handlers see it as e.UserState.
			smtp.SendAsync( message, completedAction );
			return smtp;
		}

		/// <summary>
		/// Builds a fresh MailMessage on every call and does not validate, so a caller outside Send
		/// must make sure From is set before its address is read.
		/// </summary>
		public virtual MailMessage GetMailMessage()
		{
			var message = new MailMessage
				{
					From = new MailAddress( Configuration.From.Address, Configuration.From.DisplayName, Configuration.From.DisplayNameEncoding ),
					Subject = Configuration.Subject,
					SubjectEncoding = Configuration.SubjectEncoding,
					Body = Configuration.Template != null ? Configuration.Template.ToString() : Configuration.Text,
					IsBodyHtml = Configuration.BodyHtml
				};

			if ( Configuration.Priority.HasValue )
				message.Priority = Configuration.Priority.Value;

			if ( Configuration.DeliveryNotificationOptions.HasValue )
				message.DeliveryNotificationOptions = Configuration.DeliveryNotificationOptions.Value;

			// A null encoding leaves the MailMessage default in place; the same holds for
			// HeadersEncoding.
			if ( Configuration.BodyEncoding != null )
				message.BodyEncoding = Configuration.BodyEncoding;

			if ( Configuration.HeadersEncoding != null )
				message.HeadersEncoding = Configuration.HeadersEncoding;

			foreach ( IMailBox mailBox in Configuration.To )
			{
				message.To.Add( new MailAddress( mailBox.Address, mailBox.DisplayName, mailBox.DisplayNameEncoding ) );
			}

			foreach ( IMailBox mailBox in Configuration.Cc )
			{
				message.CC.Add( new MailAddress( mailBox.Address, mailBox.DisplayName, mailBox.DisplayNameEncoding ) );
			}

			foreach ( IMailBox mailBox in Configuration.Bcc )
			{
				message.Bcc.Add( new MailAddress( mailBox.Address, mailBox.DisplayName, mailBox.DisplayNameEncoding ) );
			}

			// The same Attachment objects are added to the message, so disposing the message also
			// disposes these configured attachments.
			if ( Configuration.Attachments != null && ( ( IList<Attachment> )Configuration.Attachments).Count > 0 )
			{
				foreach ( Attachment attachment in Configuration.Attachments )
				{
					message.Attachments.Add( attachment );
				}
			}

			if ( Configuration.AlternateViews != null && ( ( IList<AlternateView> )Configuration.AlternateViews ).Count > 0 )
			{
				foreach ( AlternateView alternateView in Configuration.AlternateViews )
				{
					message.AlternateViews.Add( alternateView );
				}
			}

			// Each distinct name is visited once; for a name added several times the indexer
			// returns its values joined by commas.
			if (Configuration.Headers != null && Configuration.Headers.Count > 0)
			{
				foreach (string headerName in Configuration.Headers)
				{
					message.Headers.Add(headerName, Configuration.Headers[headerName]);
				}
			}

			return message;
		}

		/// <summary>
		/// Creates a new SmtpClient for each send. A server name that is null, empty or only spaces
		/// falls back to the parameterless constructor, which takes its settings from the
		/// application's mailSettings configuration.
		/// </summary>
		public virtual SmtpClient GetSmtpServer()
		{
			var smtp = !string.IsNullOrEmpty( Configuration.SmtpServer ) && Configuration.SmtpServer.Trim() != string.Empty
			           	? new SmtpClient( Configuration.SmtpServer )
			           	: new SmtpClient();
			if ( Configuration.Credentials != null )
			{
				smtp.Credentials = Configuration.Credentials;
			}

			// A configured IP address replaces whatever host the constructor chose.
			if ( Configuration.Host != null )
			{
				smtp.Host = Configuration.Host.ToString();
			}

			foreach ( X509Certificate certificate in Configuration.SecurityCertificates )
			{
				smtp.ClientCertificates.Add( certificate );
			}

			// A location that is empty or only spaces is ignored, and the client keeps its
			// default.
			if ( !string.IsNullOrEmpty( Configuration.PickupDirectoryLocation ) &&
			     !string.IsNullOrEmpty( Configuration.PickupDirectoryLocation.Trim() ) )
			{
				smtp.PickupDirectoryLocation = Configuration.PickupDirectoryLocation;
			}

			if ( Configuration.Timeout != null )
			{
				smtp.Timeout = Configuration.Timeout.Value;
			}

			if ( !string.IsNullOrEmpty( Configuration.SmtpTargetName ) && !string.IsNullOrEmpty( Configuration.SmtpTargetName.Trim() ) )
			{
				smtp.TargetName = Configuration.SmtpTargetName;
			}

			if ( Configuration.DeliveryMethod != null )
			{
				smtp.DeliveryMethod = Configuration.DeliveryMethod.Value;
			}

			// True only when no credentials were configured, so the process identity is used in
			// that case.
			smtp.UseDefaultCredentials = Configuration.Credentials == null;
			smtp.EnableSsl = Configuration.Ssl;

			if ( Configuration.Port != null )
			{
				smtp.Port = Configuration.Port.Value;
			}

			return smtp;
		}

		#endregion

		#region Nested type: MailConfiguration

		/// <summary>
		/// Plain store for the builder's settings. The collection properties have private setters
		/// and are created only here, so the base class casts to IList and List always succeed.
		/// </summary>
		protected class MailConfiguration
		{
			public MailConfiguration()
			{
				To = new List<IMailBox>();
				Cc = new List<IMailBox>();
				Bcc = new List<IMailBox>();
				Attachments = new List<Attachment>();
				Headers = new NameValueCollection();
				AlternateViews = new List<AlternateView>();
				Priority = MailPriority.Normal;
				SecurityCertificates = new List<X509Certificate>();
			}

			public IMessageTemplate Template { get; set; }

			public string Text { get; set; }

			public IMailBox From { get; set; }

			public IEnumerable<IMailBox> To { get; private set; }

			public IEnumerable<IMailBox> Cc { get; private set; }

			public IEnumerable<IMailBox> Bcc { get; private set; }

			public string Subject { get; set; }

			public string SmtpServer { get; set; }

			public ICredentialsByHost Credentials { get; set; }

			public SmtpDeliveryMethod? DeliveryMethod { get; set; }

			public int? Port { get; set; }

			public bool Ssl { get; set; }

			public MailPriority? Priority { get; set; }

			public IEnumerable<Attachment> Attachments { get; private set; }

			public DeliveryNotificationOptions? DeliveryNotificationOptions { get; set; }

			public Encoding SubjectEncoding { get; set; }

			public Encoding HeadersEncoding { get; set; }

			public NameValueCollection Headers { get; private set; }

			public IEnumerable<AlternateView> AlternateViews { get; private set; }

			public Encoding BodyEncoding { get; set; }

			public bool BodyHtml { get; set; }

			public IEnumerable<X509Certificate> SecurityCertificates { get; private set; }

			public IPAddress Host { get; set; }

			public string PickupDirectoryLocation { get; set; }

			public string SmtpTargetName { get; set; }

			public int? Timeout { get; set; }

			/// <summary>
			/// Collects every failed rule instead of stopping at the first one: a body from
			/// Template or Text, at least one To recipient, and a sender. Only null Text fails, so
			/// empty text counts as set, and Cc or Bcc alone does not meet the recipient rule.
			/// Returns true when no messages were added.
			/// </summary>
			public bool Validate( out IEnumerable<string> messages )
			{
				var invalid = new List<string>();

				if ( Template == null && Text == null )
				{
					invalid.Add( "Either the HTML message or Text message must be set" );
				}

				if ( To == null || To.Count() == 0 )
				{
					invalid.Add( "There must be a recipient. [To] must be set " );
				}

				if ( From == null )
				{
					invalid.Add( "There must be a sender. [From] must be set " );
				}

				messages = invalid;

				return invalid.Count == 0;
			}
		}

		#endregion MailConfiguration
	}
}
