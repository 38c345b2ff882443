/*
 * Fills a text template with values read by reflection from a data object. The text comes from
 * FromUri, FromFile or FromText, with the last call winning. DataFrom sets the data, and one or
 * more Between calls choose which delimiters mark a placeholder. ToString builds a regex from
 * those delimiters and swaps each placeholder for the public instance property or field it names,
 * leaving unknown names as written. For example, "Hi {Name}" with BetweenBraces and data new {
 * Name = "Ann" } gives "Hi Ann". Rendering with no data throws InvalidTemplateException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace FluentMail {
	public class InvalidTemplateException : Exception {
		public InvalidTemplateException( string message )
			: base( message ) {
		}
	}

	public class MessageTemplate : IMessageTemplate {
		private readonly Configuration _configuration = new Configuration();


		#region IMessageTemplate Members

		/// <summary>
		/// A null URI leaves the current text unchanged. File and UNC URIs are read from disk
		/// through LocalPath, and anything else goes through WebRequest. A request that is not
		/// HTTP, such as ftp, sets the text to empty; otherwise the whole response body becomes the
		/// template text.
		/// </summary>
		public IMessageTemplate FromUri( Uri templateLocation ) {
			if ( templateLocation != null ) {
				if ( templateLocation.IsFile || templateLocation.IsUnc ) {
					using ( var reader = new StreamReader( templateLocation.LocalPath ) ) {
						_configuration.Text = reader.ReadToEnd();
					}
				}
				else {
					var request = WebRequest.Create( templateLocation ) as HttpWebRequest;

					if ( request == null ) {
						_configuration.Text = string.Empty;
					}
					else {
						using ( var response = request.GetResponse() as HttpWebResponse ) {
							if ( response == null ) {
								_configuration.Text = string.Empty;
							}
							else {
								Stream receiveStream = response.GetResponseStream();
								if ( receiveStream != null ) {
									using ( var reader = new StreamReader( receiveStream ) ) {
										_configuration.Text = reader.ReadToEnd();
									}
								}
							}
						}
					}
				}
			}
			return this;
		}

		public IMessageTemplate FromFile( string path ) {
			using ( var reader = new StreamReader( path ) ) {
				_configuration.Text = reader.ReadToEnd();
			}
			return this;
		}

		public IMessageTemplate FromText( string text ) {
			_configuration.Text = text;
			return this;
		}

		/// <summary>
		/// The value is stored as object, so its runtime type, not T, decides which members
		/// GetValue can find.
		/// </summary>
		public IMessageTemplate DataFrom<T>( T data ) {
			_configuration.Data = data;
			return this;
		}

		public IMessageTemplate BetweenBraces() {
			_configuration.BetweenBraces = true;
			return this;
		}

		public IMessageTemplate BetweenSquareBrackets() {
			_configuration.BetweenSquareBrackets = true;
			return this;
		}

		public IMessageTemplate BetweenParenthesis() {
			_configuration.BetweenParenthesis = true;
			return this;
		}

		public override string ToString() {
			if ( _configuration.Validate() ) {
				// The chosen patterns are joined with "|" so one scan finds every style. The lazy
				// .*? ends each placeholder at its first closing delimiter, and because . skips
				// newlines, a placeholder cannot span lines.
				var formats = new StringBuilder();
				if ( _configuration.BetweenBraces ) {
					formats.Append( @"\{.*?\}" );
				}

				if ( _configuration.BetweenSquareBrackets ) {
					if ( formats.Length > 0 ) {
						formats.Append( "|" );
					}

					formats.Append( @"\[(.*?)\]" );
				}

				if ( _configuration.BetweenParenthesis ) {
					if ( formats.Length > 0 ) {
						formats.Append( "|" );
					}

					formats.Append( @"\(.*?\)" );
				}

				var regex   = new Regex( formats.ToString() );
				var matches = regex.Matches( _configuration.Text );

				var message = new StringBuilder( _configuration.Text );

				// StringBuilder.Replace changes every occurrence, so a repeated placeholder is
				// fully handled on its first match. A null member value replaces the placeholder
				// with empty text.
				foreach ( Match expression in matches ) {
					message.Replace( expression.Value, GetValue( expression.Value )?.ToString() );
				}

				return message.ToString();
			}
			throw new InvalidTemplateException( string.Join( "|", _configuration.ValidationMessages.ToArray() ) );
		}

		#endregion

		/// <summary>
		/// Strips the first and last character, so "[Email]" becomes "Email". It then looks up a
		/// public instance property before a field, matching case exactly. If neither exists it
		/// returns the placeholder itself, so the text stays as it was.
		/// </summary>
		private object GetValue( string placeholder ) {
			Type type = _configuration.Data.GetType();

			string propertyName = placeholder.Substring( 1, placeholder.Length - 2 );

			PropertyInfo property = type.GetProperty( propertyName, BindingFlags.Public | BindingFlags.Instance );
			if ( property != null ) {
				return property.GetValue( _configuration.Data, null );
			}

			FieldInfo field = type.GetField( propertyName, BindingFlags.Public | BindingFlags.Instance );
			if ( field != null ) {
				return field.GetValue( _configuration.Data );
			}

			return placeholder;
		}

		#region Nested type: Configuration

		private class Configuration {
			public Configuration() {
				ValidationMessages = new List<string>();
			}

			public string Text { get; set; }

			public object Data { get; set; }

			public bool BetweenBraces { get; set; }

			public bool BetweenSquareBrackets { get; set; }

			public bool BetweenParenthesis { get; set; }

			/// <summary>
			/// Only the data object is required here; each failure appends a message to
			/// ValidationMessages, which ToString joins with "|".
			/// </summary>
			public bool Validate() {
				if ( Data == null ) {
					ValidationMessages.Add( "No data has been added to the template" );
					return false;
				}
				return true;
			}

			public List<string> ValidationMessages { get; private set; }
		}

		#endregion Nested type: Configuration
	}
}
