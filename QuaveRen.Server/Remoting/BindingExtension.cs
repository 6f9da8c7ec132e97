/*
 * Raises WCF message-size and reader quotas on a binding so that large messages, strings and
 * arrays can be received. ExtendReadLimits checks the binding's concrete type and passes TCP and
 * named-pipe bindings to a matching overload. ExtendQuotas runs that first and then applies the
 * same limits to HTTP-based bindings.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace QuaveRen.Server.Remoting
{
public static class BindingExtension
{
private const int BigQuotaSize = int.MaxValue;
/// <summary>
/// Buffer size used for streamed bindings, where only the message headers are buffered and the body
/// is read from the stream.
/// </summary>
private const int DefaultQuotaSize = 65536;

/// <summary>
/// Any other binding type, HTTP ones included, is left unchanged here.
/// </summary>
public static void ExtendReadLimits(this Binding binding)
{
if (binding is NetTcpBinding)
FullExtend((NetTcpBinding)binding);
else if (binding is NetNamedPipeBinding)
FullExtend((NetNamedPipeBinding)binding);
}

/// <summary>
/// Raises the quotas of TCP and named pipe bindings as ExtendReadLimits does, and those of the HTTP
/// bindings too.
/// </summary>
public static void ExtendQuotas(this Binding binding)
{
binding.ExtendReadLimits();
var http = binding as HttpBindingBase;
if (http != null)
{
http.MaxBufferPoolSize = int.MaxValue;
http.MaxReceivedMessageSize = int.MaxValue;
http.ReaderQuotas.MaxStringContentLength = BigQuotaSize;
http.ReaderQuotas.MaxArrayLength = BigQuotaSize;
}
var wsHttp = binding as WSHttpBindingBase;
if (wsHttp != null)
{
wsHttp.MaxBufferPoolSize = int.MaxValue;
wsHttp.MaxReceivedMessageSize = int.MaxValue;
wsHttp.ReaderQuotas.MaxStringContentLength = BigQuotaSize;
wsHttp.ReaderQuotas.MaxArrayLength = BigQuotaSize;
}
}

private static void FullExtend(NetTcpBinding binding)
{
binding.MaxBufferPoolSize = int.MaxValue;
// Buffered mode requires MaxBufferSize to equal MaxReceivedMessageSize, so both become
// int.MaxValue; streamed mode keeps the small 65536 buffer.
binding.MaxBufferSize = binding.TransferMode == TransferMode.Streamed ? DefaultQuotaSize : BigQuotaSize;
binding.MaxReceivedMessageSize = int.MaxValue;

binding.ReaderQuotas.MaxStringContentLength = BigQuotaSize;
binding.ReaderQuotas.MaxArrayLength = BigQuotaSize;
}

private static void FullExtend(NetNamedPipeBinding binding)
{
binding.MaxBufferPoolSize = int.MaxValue;
binding.MaxBufferSize = binding.TransferMode == TransferMode.Streamed ? DefaultQuotaSize : BigQuotaSize;
binding.MaxReceivedMessageSize = int.MaxValue;

binding.ReaderQuotas.MaxStringContentLength = BigQuotaSize;
binding.ReaderQuotas.MaxArrayLength = BigQuotaSize;
}
}
}
