using System;
using System.Runtime.Serialization;
using System.IO;
namespace Novell.Directory.Ldap.Asn1
{
	
	/// <summary> Generic interface supporting decoding from Stream to ASN.1 Java Object.</summary>
	/// <seealso cref="Asn1Encoder">
	/// </seealso>
	/// <seealso cref="Asn1Object">
	/// </seealso>
	[CLSCompliant(false)]
	public interface Asn1Decoder:ISerializable
	{
		
		/// <summary> Decodes from sbyte array to an Asn1Object.</summary>
		/// <param name="value">The source to decode.
		/// </param>
		/// <returns>  Decoded ASN.1 Java Object.
		/// </returns>
		/// <exception>  EOFException if wantcount is less than bytes available.
		/// </exception>
		/// <exception>  IOException when format or read problems occur.
		/// </exception>
		/// <seealso cref="Asn1Object">
		/// </seealso>
		Asn1Object decode(sbyte[] value_Renamed);
		
		/// <summary> Decodes from Stream to an Asn1Object.</summary>
		/// <param name="in">The source to decode.
		/// </param>
		/// <returns>  Decoded ASN.1 Java Object.
		/// </returns>
		/// <exception>  IOException when format and read problems occur.
		/// </exception>
		/// <seealso cref="Asn1Object">
		/// </seealso>
		Asn1Object decode(Stream in_Renamed);
		
		/// <summary> Decodes from Stream to an Asn1Object.</summary>
		/// <param name="in ">The source to decode.
		/// </param>
		/// <param name="">
		/// length Out buffer for the length of bytes read.
		/// </param>
		/// <returns>  Decoded ASN.1 Java Object.
		/// </returns>
		/// <exception>  IOException when format and read problems occur.
		/// </exception>
		/// <seealso cref="Asn1Object">
		/// </seealso>
		Asn1Object decode(Stream in_Renamed, int[] length);
		
		/// <summary> Decodes from Stream to the value of an Asn1Boolean Object..
		/// 
		/// </summary>
		/// <param name="in ">The source to decode.
		/// </param>
		/// <param name="">
		/// length The number of bytes to decode.
		/// </param>
		/// <returns>  Value object.
		/// </returns>
		/// <exception>  EOFException if read problems occur when reading from in.
		/// </exception>
		/// <exception>  IOException if read problems occur.
		/// </exception>
		object decodeBoolean(Stream in_Renamed, int len);
		
		/// <summary> Decodes from Stream to the value with encoding of an Asn1Numeric Object..
		/// 
		/// </summary>
		/// <param name="in ">The source to decode.
		/// </param>
		/// <param name="">
		/// length The number of bytes to decode.
		/// </param>
		/// <returns>  Value object.
		/// </returns>
		/// <exception>  EOFException if read problems occur when reading from in.
		/// </exception>
		/// <exception>  IOException if read problems occur.
		/// </exception>
		object decodeNumeric(Stream in_Renamed, int len);
		
		/// <summary> Decodes from Stream to the value of an Asn1OctetString Object..
		/// 
		/// </summary>
		/// <param name="in ">The source to decode.
		/// </param>
		/// <param name="">
		/// length The number of bytes to decode.
		/// </param>
		/// <returns>  Value object.
		/// </returns>
		/// <exception>  EOFException if read problems occur when reading from in.
		/// </exception>
		/// <exception>  IOException if read problems occur.
		/// </exception>
		object decodeOctetString(Stream in_Renamed, int len);
		
		/// <summary> Decodes from Stream to the value of an Asn1CharacterString Object..
		/// 
		/// </summary>
		/// <param name="in ">The source to decode.
		/// </param>
		/// <param name="">
		/// length The number of bytes to decode.
		/// </param>
		/// <returns>  Value object.
		/// </returns>
		/// <exception>  EOFException if read problems occur when reading from in.
		/// </exception>
		/// <exception>  IOException if read problems occur.
		/// </exception>
		object decodeCharacterString(Stream in_Renamed, int len);
	}
	
}
