/*
 * xUnit tests that drive the fluent mail builder end to end. They cover message fields, templates
 * filled from text, files and URIs, attachments, headers, alternate views, SMTP client settings
 * and validation errors. They also send real mail to a local netDumbster server and into a pickup
 * folder. Small helpers build a base mail, find a free port and read results back, and every
 * template test reads the one shared Data instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using netDumbster.smtp;
using Xunit;

namespace FluentMail.Tests
{
	public class MailTests
	{
		/// <summary>
		/// Has both a property and a public field, so the templates are shown reading both kinds of
		/// member.
		/// </summary>
		private class Data
		{
			public string Name { get; set; }
			public int Count;
		}

		/// <summary>
		/// Shared sample whose values "Ann" and 3 appear in the expected template outputs.
		/// </summary>
		private static readonly Data Ann = new Data { Name = "Ann", Count = 3 };

		/// <summary>
		/// Binding to port 0 makes the OS choose an unused port; the listener is stopped after
		/// reading it so a test server can bind that port.
		/// </summary>
		private static int FreePort()
		{
			var listener = new TcpListener( IPAddress.Loopback, 0 );
			listener.Start();
			int port = ( ( IPEndPoint )listener.LocalEndpoint ).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Sender, one recipient and subject but no body, so each test adds the body it checks.
		/// </summary>
		private static IFluentMail NewMail()
		{
			return new Mail().From( new MailBox( "me@example.com", "Me" ) ).To( new MailBox( "you@example.com" ) ).Subject( "Hello" );
		}

		/// <summary>
		/// A fresh temp folder is needed because Single throws unless the send wrote exactly one
		/// .eml file there.
		/// </summary>
		private static string ReadPickup( IFluentMail mail )
		{
			string folder = Directory.CreateTempSubdirectory().FullName;
			mail.DeliveryMethod( SmtpDeliveryMethod.SpecifiedPickupDirectory ).PickupDirectoryLocation( folder ).Send();
			return File.ReadAllText( Directory.GetFiles( folder, "*.eml" ).Single() );
		}

		/// <summary>
		/// Joins media type and body as "type:text" so whole view lists compare as one sequence of
		/// strings.
		/// </summary>
		private static string ReadView( AlternateView view )
		{
			return view.ContentType.MediaType + ":" + new StreamReader( view.ContentStream ).ReadToEnd();
		}

		[Fact]
		public void ComposesMessage()
		{
			// Each Clear call drops the "gone" address added just before it, so only later
			// recipients remain, in call order a, b, c, d.
			MailMessage message = new Mail()
				.From( new MailBox( "me@example.com", "Me" ) )
				.To( new MailBox( "gone@example.com" ) ).ClearToRecipients()
				.To( new MailBox( "a@example.com" ) )
				.To( new MailBox( "b@example.com" ), new MailBox( "c@example.com" ) )
				.To( new List<IMailBox> { new MailBox( "d@example.com" ) } )
				.Cc( new MailBox( "gone@example.com" ) ).ClearCcRecipients()
				.Cc( new MailBox( "e@example.com" ) )
				.Bcc( new MailBox( "gone@example.com" ) ).ClearBccRecipients()
				.Bcc( new MailBox( "f@example.com" ) )
				.Subject( "Hello" )
				.Text( "<b>hi</b>" ).AsHtml()
				.Priority( MailPriority.High )
				.SubjectEncoding( Encoding.UTF8 )
				.BodyEncoding( Encoding.Unicode )
				.DeliveryNotificationOptions( DeliveryNotificationOptions.OnFailure )
				.GetMailMessage();

			Assert.Equal( "\"Me\" <me@example.com>", message.From.ToString() );
			Assert.Equal( "a@example.com b@example.com c@example.com d@example.com", string.Join( " ", message.To.Select( a => a.Address ) ) );
			Assert.Equal( "e@example.com", message.CC.Single().Address );
			Assert.Equal( "f@example.com", message.Bcc.Single().Address );
			Assert.Equal( "Hello", message.Subject );
			Assert.Equal( "<b>hi</b>", message.Body );
			Assert.True( message.IsBodyHtml );
			// AsText after Html turns the HTML flag off again, so the later call decides.
			Assert.False( NewMail().Html( "x" ).AsText().GetMailMessage().IsBodyHtml );
			Assert.Equal( MailPriority.High, message.Priority );
			Assert.Equal( Encoding.UTF8, message.SubjectEncoding );
			Assert.Equal( Encoding.Unicode, message.BodyEncoding );
			Assert.Equal( DeliveryNotificationOptions.OnFailure, message.DeliveryNotificationOptions );
		}

		[Fact]
		public async Task FillsTemplatesFromTextFileAndUri()
		{
			// Only braces and square brackets are enabled, so (Name) stays literal, and {Unknown}
			// is kept as written because Data has no such member.
			Assert.Equal( "Ann has 3 (Name) {Unknown}", new MessageTemplate().FromText( "{Name} has [Count] (Name) {Unknown}" ).DataFrom( Ann ).BetweenBraces().BetweenSquareBrackets().ToString() );
			// A null Name fills in as empty text and the default int as 0.
			Assert.Equal( "Hi , 0", new MessageTemplate().FromText( "Hi {Name}, {Count}" ).DataFrom( new Data() ).BetweenBraces().ToString() );

			string path = Path.GetTempFileName();
			File.WriteAllText( path, "Dear (Name)" );
			Assert.Equal( "Dear Ann", new MessageTemplate().FromFile( path ).DataFrom( Ann ).BetweenParenthesis().ToString() );
			// A file URI reads the same content as FromFile.
			Assert.Equal( "Dear Ann", new MessageTemplate().FromUri( new Uri( path ) ).DataFrom( Ann ).BetweenParenthesis().ToString() );

			string prefix = "http://127.0.0.1:" + FreePort() + "/";
			using ( var listener = new HttpListener() )
			{
				listener.Prefixes.Add( prefix );
				listener.Start();
				// Answers exactly one request with the template text and then closes the response.
				Task serve = Task.Run( () =>
				{
					HttpListenerResponse response = listener.GetContext().Response;
					byte[] body = Encoding.UTF8.GetBytes( "Hi {Name}" );
					response.OutputStream.Write( body, 0, body.Length );
					response.Close();
				} );
				IMessageTemplate template = new MessageTemplate().FromUri( new Uri( prefix + "welcome" ) ).DataFrom( Ann ).BetweenBraces();
				// serve finishes only after a request arrives, so awaiting it here assumes the
				// chain above already fetched the page.
				await serve;

				// The same template gives an HTML body through Html and a plain one through Text.
				MailMessage html = NewMail().Html( template ).GetMailMessage();
				Assert.Equal( "Hi Ann", html.Body );
				Assert.True( html.IsBodyHtml );
				Assert.False( NewMail().Text( template ).GetMailMessage().IsBodyHtml );
			}
		}

		[Fact]
		public void TemplateWithoutDataThrows()
		{
			IMessageTemplate template = new MessageTemplate().FromText( "{Name}" ).BetweenBraces();
			// No DataFrom was given, so rendering throws instead of leaving the placeholder.
			Assert.Throws<InvalidTemplateException>( () => template.ToString() );
		}

		[Fact]
		public void AddsAttachments()
		{
			var first = new Attachment( new MemoryStream( new byte[] { 1 } ), "one.bin" );
			var more = new[] { new Attachment( new MemoryStream( new byte[] { 2 } ), "two.bin" ), new Attachment( new MemoryStream( new byte[] { 3 } ), "three.bin" ) };
			// The single and array overloads both append, keeping the order one, two, three.
			MailMessage message = NewMail().Text( "x" ).WithAttachment( first ).WithAttachment( more ).GetMailMessage();
			Assert.Equal( "one.bin two.bin three.bin", string.Join( " ", message.Attachments.Select( a => a.Name ) ) );
		}

		[Fact]
		public void AddsEncodedHeaders()
		{
			// Headers come from three overloads: name and value, a pair, and a collection.
			IFluentMail mail = NewMail().Text( "x" )
				.WithHeader( "X-Note", "Grüße" )
				.WithHeader( new KeyValuePair<string, string>( "X-Pair", "pair" ) )
				.WithHeader( new NameValueCollection { { "X-Listed", "listed" } } )
				.HeadersEncoding( Encoding.Latin1 );
			MailMessage message = mail.GetMailMessage();
			Assert.Equal( "Grüße pair listed", string.Join( " ", message.Headers["X-Note"], message.Headers["X-Pair"], message.Headers["X-Listed"] ) );
			Assert.Equal( Encoding.Latin1, message.HeadersEncoding );
			// Sending through the pickup folder shows the non-ASCII value written as an encoded
			// word in the chosen charset.
			Assert.Contains( "X-Note: =?iso-8859-1?", ReadPickup( mail ) );
		}

		[Fact]
		public void AddsAlternateViews()
		{
			var html = new ContentType( "text/html" );
			// The string and template overloads give text/plain views, and the array overload adds
			// one view per string with the given type.
			MailMessage message = NewMail().Text( "x" )
				.WithAlternateView( "plain view" )
				.WithAlternateView( new MessageTemplate().FromText( "view for {Name}" ).DataFrom( Ann ).BetweenBraces() )
				.WithAlternateView( new[] { "<p>one</p>", "<p>two</p>" }, html )
				.WithAlternateView( AlternateView.CreateAlternateViewFromString( "given", html ) )
				.GetMailMessage();
			Assert.Equal( new[] { "text/plain:plain view", "text/plain:view for Ann", "text/html:<p>one</p>", "text/html:<p>two</p>", "text/html:given" }, message.AlternateViews.Select( ReadView ) );
		}

		[Fact]
		public void SetsUpSmtpClient()
		{
			using ( RSA key = RSA.Create() )
			{
				// A self-signed certificate valid for one day, created only to fill the client
				// certificate list.
				X509Certificate certificate = new CertificateRequest( "CN=test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1 ).CreateSelfSigned( DateTimeOffset.Now, DateTimeOffset.Now.AddDays( 1 ) );
				SmtpClient smtp = new Mail()
					.SmtpServer( "mail.example.com" )
					.Port( 2525 )
					.Credentials( "user", "secret", "domain" )
					.WithSsl()
					.DeliveryMethod( SmtpDeliveryMethod.SpecifiedPickupDirectory )
					.PickupDirectoryLocation( "/tmp/pickup" )
					.SmtpTargetName( "SMTPSVC/mail.example.com" )
					.Timeout( 5000 )
					.WithCertificate( certificate )
					.WithCertificates( new[] { certificate } )
					.GetSmtpServer();

				Assert.Equal( "mail.example.com", smtp.Host );
				Assert.Equal( 2525, smtp.Port );
				var credential = ( NetworkCredential )smtp.Credentials;
				Assert.Equal( "user secret domain", string.Join( " ", credential.UserName, credential.Password, credential.Domain ) );
				Assert.True( smtp.EnableSsl );
				Assert.Equal( SmtpDeliveryMethod.SpecifiedPickupDirectory, smtp.DeliveryMethod );
				Assert.Equal( "/tmp/pickup", smtp.PickupDirectoryLocation );
				Assert.Equal( "SMTPSVC/mail.example.com", smtp.TargetName );
				Assert.Equal( 5000, smtp.Timeout );
				// WithCertificate and WithCertificates each added the same certificate, so the
				// count is 2.
				Assert.Equal( 2, smtp.ClientCertificates.Count );
			}

			var byHost = new NetworkCredential( "other", "pass" );
			// Later calls win: Host replaces SmtpServer and WithoutSsl undoes WithSsl; the given
			// credential object is kept as the same instance.
			SmtpClient plain = new Mail().SmtpServer( "mail.example.com" ).Host( IPAddress.Loopback ).Credentials( byHost ).WithSsl().WithoutSsl().GetSmtpServer();
			Assert.Equal( "127.0.0.1", plain.Host );
			Assert.Same( byHost, plain.Credentials );
			Assert.False( plain.EnableSsl );
			// Host also takes a string, here an IPv6 literal.
			Assert.Equal( "::1", new Mail().Host( "::1" ).GetSmtpServer().Host );
			Assert.Equal( "user", ( ( NetworkCredential )new Mail().Credentials( "user", "secret" ).GetSmtpServer().Credentials ).UserName );
		}

		[Fact]
		public void SendWithoutBodyRecipientOrSenderThrows()
		{
			var error = Assert.Throws<InvalidEmailMessageConfigurationException>( () => new Mail().From( new MailBox( "me@example.com" ) ).Send() );
			// Every missing part is listed in one message, joined by "|" with a trailing space;
			// the sender was set, so it is not reported.
			Assert.Equal( "Either the HTML message or Text message must be set|There must be a recipient. [To] must be set ", error.Message );
			// SendAsync checks the same rules and throws at once rather than in the callback.
			Assert.Throws<InvalidEmailMessageConfigurationException>( () => new Mail().Text( "x" ).SendAsync() );
			error = Assert.Throws<InvalidEmailMessageConfigurationException>( () => new Mail().To( new MailBox( "you@example.com" ) ).Text( "x" ).Send() );
			Assert.Equal( "There must be a sender. [From] must be set ", error.Message );
		}

		[Fact]
		public void SendsOverSmtpAndIntoPickupDirectory()
		{
			int port = FreePort();
			// Disposing the server at the end of the block stops it and frees the port.
			using ( SimpleSmtpServer server = SimpleSmtpServer.Start( port ) )
			{
				NewMail().Text( "Body text" ).Host( IPAddress.Loopback ).Port( port ).Send();
				Assert.Equal( 1, server.ReceivedEmailCount );
				Assert.Contains( "Subject: Hello", server.ReceivedEmail[0].Data );
				Assert.Contains( "Body text", server.ReceivedEmail[0].Data );
			}
			// Pickup delivery needs no server, only the folder.
			Assert.Contains( "Body text", ReadPickup( NewMail().Text( "Body text" ) ) );
		}

		[Fact]
		public void SendsAsynchronously()
		{
			int port = FreePort();
			using ( SimpleSmtpServer server = SimpleSmtpServer.Start( port ) )
			using ( var done = new ManualResetEventSlim() )
			{
				AsyncCompletedEventArgs result = null;
				// The callback stores the result before signalling, so result is set once Wait
				// returns true.
				SmtpClient smtp = NewMail().Text( "Async body" ).Host( IPAddress.Loopback ).Port( port ).SendAsync( ( sender, e ) =>
				{
					result = e;
					done.Set();
				} );
				// Wait returns false after ten seconds, failing the test rather than hanging.
				Assert.True( done.Wait( 10000 ) );
				Assert.Null( result.Error );
				// SendAsync returns the client it used, configured with the chosen port.
				Assert.Equal( port, smtp.Port );
				Assert.Contains( "Async body", server.ReceivedEmail.Single().Data );
			}
		}
	}
}
