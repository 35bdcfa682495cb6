/*
 * Tests the guideline flow against simulated BLE peripherals: each test builds a device from a
 * list of guideline byte records, connects, calls one guideline method on the connected device,
 * then checks the returned guideline and the raw values left on the peripheral's Activation and
 * CompressionDepth characteristics. The guideline list is shared with the peripheral, so its Count
 * shows whether a custom copy was appended. Reset from FirmwareDevices runs first in every test.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ShockLink.Tests.Ble;
using Xunit;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Ble.ServiceDefinitions;
using static ShockLink.Tests.Firmware.FirmwareDevices;

namespace ShockLink.Tests.Firmware
{
    /// <summary>
    /// Joins the Serial collection, which disables parallel runs, so this class never overlaps
    /// other tests in that collection.
    /// </summary>
    [Collection("Serial")]
    public class GuidelineTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so Reset runs before every test method.
        /// </summary>
        public GuidelineTests() => Reset();

        [Fact]
        public async Task GuidelinesAreActivatedCopiedAsCustomAndChanged()
        {
            // Another organisation's guideline is active; the organisation's own is the second one listed.
            var guidelines = new List<byte[]> { GuidelineBytes(1, (GuidelinesOrganisation)2, 2015, false), GuidelineBytes(2, GuidelinesOrganisation.Aha, 2015, false) };
            var peripheral = NewGuidelineDevice("5A:4C:00:00:31:01", guidelines);
            var activation = peripheral.Characteristic(GuidelinesServiceDefinition.Activation.CharacteristicId);
            var device = await peripheral.ConnectAsync();

            var active = await device.EnumerateAndActivateGuideline(GuidelinesOrganisation.Aha);
            Assert.Equal((2, GuidelinesOrganisation.Aha), (active.Number, active.Organization));
            Assert.Equal(new byte[] { 2 }, activation.Value);

            var custom = await device.ActivateCustomGuideline(GuidelinesOrganisation.Aha);
            Assert.Equal(3, custom.Number);
            Assert.True(custom.IsUserDefined);
            Assert.Equal(GuidelinesOrganisation.Aha, custom.Organization);
            Assert.Equal(new byte[] { 3 }, activation.Value);

            // The active guideline is already the custom one: it is changed and activated again, not copied.
            activation.Value = new byte[0];
            await device.ChangeCompressionDepthGuideline(GuidelinesOrganisation.Aha, new Guideline.CompressionDepthGuideline { Bytes = new byte[] { 50, 60 } });
            Assert.Equal(new byte[] { 50, 60 }, peripheral.Characteristic(GuidelinesServiceDefinition.CompressionDepth.CharacteristicId).Value);
            Assert.Equal(new byte[] { 3 }, activation.Value);
            // Still three records: the custom copy appended earlier is reused, not copied again.
            Assert.Equal(3, guidelines.Count);
        }

        [Fact]
        public async Task AnActiveGuidelineOfTheOrganisationStaysActive()
        {
            var guidelines = new List<byte[]> { GuidelineBytes(1, GuidelinesOrganisation.Aha, 2010, false), GuidelineBytes(2, GuidelinesOrganisation.Aha, 2020, false) };
            var peripheral = NewGuidelineDevice("5A:4C:00:00:31:02", guidelines);
            peripheral.Characteristic(GuidelinesServiceDefinition.Description.CharacteristicId).Value = guidelines[1];
            var activation = peripheral.Characteristic(GuidelinesServiceDefinition.Activation.CharacteristicId);
            var device = await peripheral.ConnectAsync();

            var active = await device.ActivateAha2020Guideline(CprProtocolEnum.Automatic);
            Assert.Equal((2, 2020), (active.Number, active.Year));
            Assert.Equal(new byte[] { 2 }, activation.Value);
        }
    }
}
