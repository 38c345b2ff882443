/*
 * Fluent contract for loading template text, attaching data, and choosing which bracket styles
 * mark placeholders.
 */
using System;

namespace FluentMail {
	public interface IMessageTemplate {
		IMessageTemplate FromUri( Uri templateLocation );
		IMessageTemplate FromFile( string path );
		IMessageTemplate FromText( string text );
		IMessageTemplate DataFrom<T>( T data );
		IMessageTemplate BetweenBraces();
		IMessageTemplate BetweenSquareBrackets();
		IMessageTemplate BetweenParenthesis();
	}
}
