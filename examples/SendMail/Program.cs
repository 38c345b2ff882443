/*
 * Fills a braces template from an anonymous object and mails it as HTML through the SMTP host and
 * port given as arguments.
 */
using System;
using FluentMail;

// Expects exactly HOST, PORT and TO-ADDRESS; any other count exits with code 1.
if ( args.Length != 3 )
{
	Console.Error.WriteLine( "usage: dotnet run --project examples/SendMail -- HOST PORT TO-ADDRESS" );
	return 1;
}

IMessageTemplate template = new MessageTemplate()
	.FromText( "<p>Hello {Name},</p><p>your order {Order} ships on {Day}.</p>" )
	.DataFrom( new { Name = "Reader", Order = 42, Day = DateTime.Today.ToString( "dddd" ) } )
	.BetweenBraces();

new Mail()
	.From( new MailBox( "fluentmail@example.com", "FluentMail example" ) )
	.To( new MailBox( args[2] ) )
	.Subject( "FluentMail example" )
	.Html( template )
	.SmtpServer( args[0] )
	.Port( int.Parse( args[1] ) )
	.Send();

Console.WriteLine( "Sent to " + args[2] + " through " + args[0] + ":" + args[1] + ":" );
Console.WriteLine( template );
return 0;
