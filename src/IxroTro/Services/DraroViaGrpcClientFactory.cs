/*
 * Builds a gRPC client for the DraroVia service from the configured address, falling back to a
 * local default when the setting is missing; each call opens a new channel.
 */
using Grpc.Net.Client;

namespace IxroTro.Services;

public sealed class DraroViaGrpcClientFactory
{
    private const string DefaultGrpcAddress = "http://localhost:5200";

    private readonly IConfiguration _configuration;

    public DraroViaGrpcClientFactory(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public MelbeTix.DraroViaGRPC.DraroViaGRPCClient CreateClient()
    {
        var address = _configuration["DraroVia:GrpcAddress"];
        // Whitespace-only values count as unset and also use the default.
        if (string.IsNullOrWhiteSpace(address))
        {
            address = DefaultGrpcAddress;
        }

        var channel = GrpcChannel.ForAddress(address);
        return new MelbeTix.DraroViaGRPC.DraroViaGRPCClient(channel);
    }
}
