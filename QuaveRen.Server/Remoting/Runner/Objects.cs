/*
 * Defines WCF message contracts for cache entries and cache keys, carrying descriptive fields as
 * message headers and the content as a streamed body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using QuaveRen.Server.Caching;

namespace QuaveRen.Server.Remoting.Runner
{
[MessageContract( WrapperNamespace = "http://schemas.reporting.example/quaverenserver" )]
public class CacheItem
{
/// <summary>
/// MustUnderstand makes a receiver that cannot process this header fault the message instead of
/// ignoring it.
/// </summary>
[MessageHeader( MustUnderstand = true )]
public string Key { get; set; }
[MessageHeader( MustUnderstand = true )]
public CacheItemPriority Priority { get; set; }
[MessageHeader( MustUnderstand = true )]
public Expiration Expiration { get; set; }
[MessageHeader( MustUnderstand = true )]
public IDictionary<string, string> MetaData { get; set; }
/// <summary>
/// A streamed body must be the only body member, so every other field in these contracts travels as
/// a header.
/// </summary>
[MessageBodyMember]
public Stream Value { get; set; }
}

[MessageContract]
public class CacheKey
{
[MessageHeader( MustUnderstand = true )]
public string Value { get; set; }
[MessageHeader( MustUnderstand = true )]
public long StartPosition { get; set; }
[MessageHeader( MustUnderstand = true )]
public int Length { get; set; }
}

[MessageContract]
public class CacheValue : IDisposable
{
[MessageHeader( MustUnderstand = true )]
public IDictionary<string, string> MetaData { get; set; }
[MessageBodyMember]
public Stream Value { get; set; }

#region IDisposable Members

public void Dispose()
{
// Setting Value to null turns a second Dispose into a no-op.
if ( Value != null )
{
Value.Flush();
Value.Close();
Value = null;
}
}

#endregion
}
}
