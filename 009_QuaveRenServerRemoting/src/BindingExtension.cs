using System.ServiceModel;
using System.ServiceModel.Channels;

namespace QuaveRen.Server.Remoting
{
/// <summary>
/// Raises WCF message and reader quotas so large report payloads are not rejected; bindings other
/// than TCP and named pipes are left unchanged.
/// </summary>
public static class BindingExtension
{
private const int BigQuotaSize = int.MaxValue;
private const int DefaultQuotaSize = 65536;

public static void ExtendReadLimits(this Binding binding)
{
if (binding is NetTcpBinding)
FullExtend((NetTcpBinding)binding);
else if (binding is NetNamedPipeBinding)
FullExtend((NetNamedPipeBinding)binding);
}

private static void FullExtend(NetTcpBinding binding)
{
binding.MaxBufferPoolSize = int.MaxValue;
// In streamed mode only headers are buffered, so the default 64 KB buffer is kept; buffered mode
// must hold the whole message and therefore gets the full limit.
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
