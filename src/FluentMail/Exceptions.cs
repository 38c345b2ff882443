/*
 * Two exception types: one reports a rejected mail configuration, optionally with a message, and
 * one is a parameterless template exception.
 */
using System;

namespace FluentMail
{
	public class InvalidTemplateConfigurationException : Exception
	{
		public InvalidTemplateConfigurationException()
		{
		}
	}
	
	public class InvalidEmailMessageConfigurationException : Exception
	{
		public InvalidEmailMessageConfigurationException()
		{}
		public InvalidEmailMessageConfigurationException( string message )
			: base( message ) {
		}
	}
}
