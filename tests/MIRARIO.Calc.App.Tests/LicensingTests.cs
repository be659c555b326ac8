/*
 * Checks the licence gate and service on a machine with no licence. Each of three capabilities is
 * refused with a reason that contains 未授权 and the job's name. Fetching from a CloudStub host
 * leaves the status at NotActivated, and the host's request log holds this machine's code.
 */
using MIRARIO.Calc.App.Licensing;
using Xunit;

namespace MIRARIO.Calc.App.Tests;

public class LicensingTests
{
    [Fact]
    public void Gate_refuses_calculation_documents_and_printing_on_a_fresh_machine()
    {
        foreach (var (capability, job) in new[]
                 {
                     (LicenseCapability.Calculate, "计算"),
                     (LicenseCapability.GenerateDocument, "生成文书"),
                     (LicenseCapability.Print, "打印"),
                 })
        {
            // The reason must contain both 未授权 and the job's name, for example 生成文书.
            Assert.False(LicenseGuard.Ensure(capability, out var reason));
            Assert.Contains("未授权", reason);
            Assert.Contains(job, reason);
        }

        Assert.Equal(LicenseStatus.NotActivated, LicenseService.Instance.State.Status);
        Assert.Null(LicenseService.Instance.State.Payload);
    }

    [Fact]
    public async Task Fetching_from_the_licence_stand_in_leaves_the_machine_unlicensed()
    {
        var dataDir = Path.Combine(TestApp.DataRoot, "stub-licence");
        var (app, url) = await MIRARIO.CloudStub.CloudStubHost.StartAsync(dataDir);
        await using var _ = app;
        // The URL is set on the shared Instance, so it can carry over to later code in the same
        // process.
        LicenseService.Instance.ServerBaseUrl = url;

        await LicenseService.Instance.TryFetchLicenseAsync();

        // Refresh reads the state again after the fetch rather than relying on the earlier value.
        Assert.Equal(LicenseStatus.NotActivated, LicenseService.Instance.Refresh().Status);
        // The request log in the host's data folder must contain this machine's code.
        Assert.Contains(LicenseService.Instance.Hardware.MachineCode, File.ReadAllText(Path.Combine(dataDir, "license-requests.log")));
    }
}
