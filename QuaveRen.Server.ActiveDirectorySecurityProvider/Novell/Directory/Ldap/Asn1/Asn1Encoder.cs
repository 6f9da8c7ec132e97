using System;
using System.IO;
using System.Runtime.Serialization;

namespace Novell.Directory.Ldap.Asn1
{
	
	/// <summary> Generic interface supporting encoding from ASN.1 Java Object to Stream.
	/// 
	/// </summary>
	/// <seealso cref="Asn1Decoder">
	/// </seealso>
	/// <seealso cref="Asn1Object">
	/// </seealso>
	[CLSCompliant(true)]
	public interface Asn1Encoder:ISerializable
	{
		
		/// <summary> Encodes from an Asn1Object to a Stream.</summary>
		/// <param name="">
		/// obj The object to be encoded.
		/// </param>
		/// <param name="">
		/// out The destination of the encoding.
		/// </param>
		/// <exception>  IOException When operation fails.
		/// </exception>
		/// <seealso cref="Asn1Object">
		/// </seealso>
		void  encode(Asn1Boolean b, Stream out_Renamed);
		
		/// <summary> Encodes from an Asn1Object to a Stream.</summary>
		/// <param name="">
		/// obj The object to be encoded.
		/// </param>
		/// <param name="">
		/// out The destination of the encoding.
		/// </param>
		/// <exception>  IOException When operation fails.
		/// </exception>
		/// <seealso cref="Asn1Object">
		/// </seealso>
		void  encode(Asn1Numeric n, Stream out_Renamed);
		
		/// <summary> Encodes from an Asn1Null to a Stream.</summary>
		/// <param name="">
		/// obj The object to be encoded.
		/// </param>
		/// <param name="">
		/// out The destination of the encoding.
		/// </param>
		/// <exception>  IOException When operation fails.
		/// </exception>
		/// <seealso cref="Asn1Object">
		/// </seealso>
		void  encode(Asn1Null n, Stream out_Renamed);
		
		/// <summary> Encodes from an Asn1OctetString to a Stream.</summary>
		/// <param name="">
		/// obj The object to be encoded.
		/// </param>
		/// <param name="">
		/// out The destination of the encoding.
		/// </param>
		/// <exception>  IOException When operation fails.
		/// </exception>
		/// <seealso cref="Asn1Object">
		/// </seealso>
		void  encode(Asn1OctetString os, Stream out_Renamed);
		
		/// <summary> Encodes from an Asn1Structured to a Stream.</summary>
		/// <param name="">
		/// obj The object to be encoded.
		/// </param>
		/// <param name="">
		/// out The destination of the encoding.
		/// </param>
		/// <exception>  IOException When operation fails.
		/// </exception>
		/// <seealso cref="Asn1Object">
		/// </seealso>
		void  encode(Asn1Structured c, Stream out_Renamed);
		
		/// <summary> Encodes from an Asn1Tagged to a Stream.</summary>
		/// <param name="">
		/// obj The object to be encoded.
		/// </param>
		/// <param name="">
		/// out The destination of the encoding.
		/// </param>
		/// <exception>  IOException When operation fails.
		/// </exception>
		/// <seealso cref="Asn1Object">
		/// </seealso>
		void  encode(Asn1Tagged t, Stream out_Renamed);
        /// <summary>
        /// Encodes an ASN.1 identifier (class, constructed flag and tag) to the stream; encoders
        /// call it before writing the length and contents of each element. Unlike the other
        /// overloads it takes only an identifier, not a complete ASN.1 object, so it writes the
        /// header alone.
        /// </summary>
        void encode(Asn1Identifier id, Stream out_Renamed);
    }
	
}
