/*
 * Unit-tests two members of BaseLinkerConnectorService that need none of its dependencies: the
 * connector methods the settings advertise, and which actions count as writes.
 */
using MelveVo.Plugin.Misc.BaseLinker.Services;

namespace MelveVo.Plugin.Misc.BaseLinker.Tests;

public class BaseLinkerConnectorServiceTests
{
    // these members touch none of the service's dependencies
    private static readonly BaseLinkerConnectorService Service =
        new(null, null, null, null, null, null, null, null, null, null, null, null);

    /// <summary>
    /// Offered whatever the settings say; the theory subtracts them before comparing.
    /// </summary>
    private static readonly string[] Always = ["FileVersion", "SupportedMethods", "StatusesList"];

    [Fact]
    public void GetSupportedMethods_AllOff_OffersOnlyTheBasics()
    {
        Assert.Equal(Always, Service.GetSupportedMethods(new BaseLinkerSettings()));
    }

    [Theory]
    [InlineData(nameof(BaseLinkerSettings.OfferCatalog), "ProductsCategories", "ProductsList", "ProductsData", "ProductsPrices", "ProductsQuantity")]
    [InlineData(nameof(BaseLinkerSettings.AllowQuantityUpdate), "ProductsQuantityUpdate")]
    [InlineData(nameof(BaseLinkerSettings.AllowPriceUpdate), "ProductsPriceUpdate")]
    [InlineData(nameof(BaseLinkerSettings.OfferOrders), "OrdersGet", "DeliveryMethodsList", "PaymentMethodsList", "OrderUpdate")]
    [InlineData(nameof(BaseLinkerSettings.AllowOrderAdd), "OrderAdd")]
    public void GetSupportedMethods_EachSettingAddsItsMethods(string setting, params string[] added)
    {
        var settings = new BaseLinkerSettings();
        // Turns on the one named boolean setting by reflection; a renamed property makes
        // GetProperty return null and the test throws.
        typeof(BaseLinkerSettings).GetProperty(setting)!.SetValue(settings, true);

        // Both sides are sorted, so the order in which the service lists methods does not matter.
        Assert.Equal(added.Order(), Service.GetSupportedMethods(settings).Except(Always).Order());
    }

    [Theory]
    [InlineData("OrderAdd", true)]
    [InlineData(" productspriceupdate ", true)]
    [InlineData("OrdersGet", false)]
    [InlineData(null, false)]
    public void IsWriteAction_OnlyChangingActions(string action, bool write)
    {
        Assert.Equal(write, Service.IsWriteAction(action));
    }
}
