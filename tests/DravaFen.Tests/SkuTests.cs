/*
 * Checks SKUVM when the LicenseService it is given grants nothing: zero channels, no edge
 * streaming, an invalid launch code, no edge licence for id 1001, and the base title.
 */
using DravaFen.ViewModels;
using SoldeNia.WPF.Infrastructure.Licensing;
using Xunit;

namespace DravaFen.Tests;

public class SkuTests
{
    [Fact]
    public void WithTheLicenceRefusedTheProgramOffersNoChannelAndNoEdgeStreaming()
    {
        // The licence runtime stand-in refuses, so no licence is valid.
        var sku = new SKUVM(new LicenseService(trackLicenseTask: true, new[] { 1001 }));

        Assert.Equal(0, sku.NumberOfChannels);
        Assert.False(sku.AllowEdgeStreaming);
        Assert.False(sku.IsValidLaunchCode);
        Assert.Equal("SoldeNia", sku.ApplicationTitle);
        Assert.False(sku.HasValidEdgeLicense(new uint[] { 1001 }));
    }
}
