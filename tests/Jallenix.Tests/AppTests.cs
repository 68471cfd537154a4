/*
 * Resolves every distinct Jallenix-namespace service type the TestApp registers and expects each
 * to be non-null, and checks that JallenixTalkViewModel is among them so the filter cannot pass
 * with an empty list.
 */
namespace Jallenix.Tests;

public class AppTests
{
    [Fact]
    public void EveryServiceAndViewModelTheAppRegistersResolves()
    {
        using var app = new TestApp();

        var types = app.Registrations.Select(registration => registration.ServiceType)
            .Where(type => type.Namespace?.StartsWith("Jallenix", StringComparison.Ordinal) == true)
            .Distinct()
            .ToArray();

        Assert.Contains(types, type => type.Name == "JallenixTalkViewModel");
        Assert.All(types, type => Assert.NotNull(app.Services.GetService(type)));
    }
}
