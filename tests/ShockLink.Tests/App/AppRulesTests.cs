/*
 * Checks the app's value converters and its grouped device list on their own, with no page
 * running. Each test builds a converter or list directly, feeds it values, and asserts either the
 * result or Binding.DoNothing for input the converter does not handle. Updates to the grouped list
 * are run through AndroidSystem.RunOnMainThread, so the list's collections change on the main
 * thread. The selected-state converters take a ShockLinkImageButton as their parameter and are
 * checked both for their return value and for the Selected flag they set on that button.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using ShockLinkApp.Converters;
using ShockLinkApp.ViewUtils;
using ShockLinkApp.Views.CustomControls;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Ble.ServiceDefinitions;

namespace ShockLink.Tests.App
{
    public class AppRulesTests
    {
        /// <summary>
        /// The cases sit on each side of band edges. 1.19 expects REPLACE and 1.2 expects OKAY, so
        /// the edge lies between them and 1.2 itself counts as OKAY. A voltage of 0.0 expects NONE.
        /// </summary>
        [Theory]
        [InlineData(0.0, BatteryLevel.NONE)]
        [InlineData(1.19, BatteryLevel.REPLACE)]
        [InlineData(1.2, BatteryLevel.OKAY)]
        [InlineData(1.3, BatteryLevel.GOOD)]
        [InlineData(1.4, BatteryLevel.FULL)]
        public void BatteryVoltageBands(double volts, BatteryLevel expected)
        {
            // This Convert is a static method that takes the volts directly, unlike the other
            // converters here, which are used through instances.
            Assert.Equal(expected, BatteryVoltageToBatteryEnumConverter.Convert(volts));
        }

        [Fact]
        public void BatteryVoltageOtherThanDoubleLeavesBinding()
        {
            // 3700 is an int literal, so this checks that a value that is not a double gives
            // Binding.DoNothing rather than a level.
            Assert.Same(Binding.DoNothing, BatteryVoltageToBatteryEnumConverter.Convert(3700));
        }

        /// <summary>
        /// Id is what the item equality function compares, and Connected is what the key selector
        /// groups on.
        /// </summary>
        private class Item
        {
            public int Id;
            public bool Connected;
        }

        /// <summary>
        /// The arguments are, in order: the group title, the key, key equality, item equality by
        /// Id, and a sort that gives the true key 0 and the false key 1. Traced: the first update
        /// has nothing connected, so only "Available" exists. The second marks item 1 connected, so
        /// "Connected" sorts first and holds 1, while 2 stays under "Available".
        /// </summary>
        [Fact]
        public void GroupedListGroupsOrdersAndMatchesById()
        {
            // The connection page's functions: grouped on connection, connected first, same id same item.
            var list = new GroupedListOfItems<bool, Item>(
                group => group.Key ? "Connected" : "Available",
                item => item.Connected,
                (k1, k2) => Equals(k1, k2),
                (i1, i2) => i1.Id == i2.Id,
                (group1, _) => group1.Key ? 0 : 1);

            AndroidSystem.RunOnMainThread(() =>
                list.Update(new List<Item> { new Item { Id = 1 }, new Item { Id = 2 } }));
            Assert.Equal(new[] { "Available" }, list.Select(g => g.KeyAsString));
            Assert.Equal(new[] { 1, 2 }, list[0].Select(i => i.Id));

            AndroidSystem.RunOnMainThread(() =>
                list.Update(new List<Item> { new Item { Id = 2 }, new Item { Id = 1, Connected = true } }));
            Assert.Equal(new[] { "Connected", "Available" }, list.Select(g => g.KeyAsString));
            Assert.Equal(new[] { 1 }, list[0].Select(i => i.Id));
            Assert.Equal(new[] { 2 }, list[1].Select(i => i.Id));

            AndroidSystem.RunOnMainThread(() =>
                list.Update(new List<Item> { new Item { Id = 2 }, new Item { Id = 3 } }));
            // The Connected group is gone once no item maps to it. Item 1 leaves the list and item
            // 3 joins it.
            Assert.Equal(new[] { "Available" }, list.Select(g => g.KeyAsString));
            Assert.Equal(new[] { 2, 3 }, list[0].Select(i => i.Id));

            // Without functions, every item falls in the default group, which reads as its key.
            var plain = new GroupedListOfItems<bool, Item>();
            AndroidSystem.RunOnMainThread(() => plain.Update(new List<Item> { new Item() }));
            Assert.Equal("False", plain.Single().KeyAsString);
        }

        /// <summary>
        /// Connecting and Connected map to text, a color and true. The two disconnected states give
        /// Binding.DoNothing for text and color but false for visibility. A value that is not a
        /// ConnectionState gives Binding.DoNothing from all three converters.
        /// </summary>
        [Fact]
        public void ConnectionStateConverters()
        {
            var text = new ConnectionStatusToTextConverter();
            var color = new ConnectionStateToTextColorConverter();
            var visible = new ConnectionStateToVisibilityConverter();
            // These local functions pass null for the target type, the parameter and the culture,
            // so the converters must not need them.
            object Text(object v) => text.Convert(v, null, null, null);
            object Color(object v) => color.Convert(v, null, null, null);
            object Visible(object v) => visible.Convert(v, null, null, null);

            Assert.Equal("Connecting", Text(ConnectionState.Connecting));
            Assert.Equal("Connected", Text(ConnectionState.Connected));
            Assert.Equal(Xamarin.Forms.Color.Blue, Color(ConnectionState.Connecting));
            Assert.Equal(Xamarin.Forms.Color.Green, Color(ConnectionState.Connected));
            Assert.Equal(true, Visible(ConnectionState.Connecting));
            Assert.Equal(true, Visible(ConnectionState.Connected));
            foreach (var state in new object[] { ConnectionState.Disconnected, ConnectionState.Disconnecting })
            {
                Assert.Same(Binding.DoNothing, Text(state));
                Assert.Same(Binding.DoNothing, Color(state));
                Assert.Equal(false, Visible(state));
            }
            // A string naming a state, null and a bare int are each rejected, so the converters go
            // by the value's type, not its text.
            Assert.Same(Binding.DoNothing, Text("Connected"));
            Assert.Same(Binding.DoNothing, Color(null));
            Assert.Same(Binding.DoNothing, Visible(2));
        }

        [Fact]
        public void PermissionAndSignalConverters()
        {
            // Only PermissionStatus.Granted gives true. The string "Granted" gives false, not
            // Binding.DoNothing.
            var permission = new PermissionsToBoolean();
            Assert.Equal(true, permission.Convert(PermissionStatus.Granted, null, null, null));
            Assert.Equal(false, permission.Convert(PermissionStatus.Denied, null, null, null));
            Assert.Equal(false, permission.Convert("Granted", null, null, null));

            // An int is formatted with "dBm" directly after it: -70 becomes "-70dBm". Null and a
            // double both give false, so only an int is formatted.
            var signal = new SignalStrengthStringConverter();
            Assert.Equal("-70dBm", signal.Convert(-70, null, null, null));
            Assert.Equal(false, signal.Convert(null, null, null, null));
            Assert.Equal(false, signal.Convert(-70.0, null, null, null));
        }

        /// <summary>
        /// Every level must map to a StreamImageSource whose stream opens, so each icon resource
        /// must be found. A double such as 1.3 is rejected.
        /// </summary>
        [Fact]
        public async Task BatteryIconsAreEmbedded()
        {
            var converter = new BatteryEnumToBatteryIconConverter();
            foreach (var level in new[] { BatteryLevel.NONE, BatteryLevel.FULL, BatteryLevel.GOOD, BatteryLevel.OKAY, BatteryLevel.REPLACE })
            {
                var icon = Assert.IsType<StreamImageSource>(converter.Convert(level, null, null, null));
                Assert.NotNull(await icon.Stream(default));
            }
            Assert.Same(Binding.DoNothing, converter.Convert(1.3, null, null, null));
        }

        [Fact]
        public void SelectedConvertersMarkTheMatchingButton()
        {
            // The button is passed as the converter parameter. The converter compares the value
            // with the button's Rhythm, writes the result into Selected and returns it. A
            // parameter that is not a ShockLinkImageButton gives Binding.DoNothing.
            var vf = new ShockLinkImageButton { Rhythm = ShockLinkEcgRhythms.Rythm_VF };
            var rhythm = new RhythmToSelectedConverter();
            Assert.Equal(true, rhythm.Convert(ShockLinkEcgRhythms.Rythm_VF, null, vf, null));
            Assert.True(vf.Selected);
            Assert.Equal(false, rhythm.Convert(ShockLinkEcgRhythms.Rythm_VT, null, vf, null));
            Assert.False(vf.Selected);
            Assert.Same(Binding.DoNothing, rhythm.Convert(ShockLinkEcgRhythms.Rythm_VF, null, "button", null));

            // The scenario converter works the same way on ScenarioId. It returns
            // Binding.DoNothing for a value that is not a ScenarioEnum even when a button is
            // given.
            var scenario1 = new ShockLinkImageButton { ScenarioId = ScenarioEnum.Scenario1 };
            var scenario = new ScenarioToSelectedConverter();
            Assert.Equal(true, scenario.Convert(ScenarioEnum.Scenario1, null, scenario1, null));
            Assert.Equal(false, scenario.Convert(ScenarioEnum.None, null, scenario1, null));
            Assert.Same(Binding.DoNothing, scenario.Convert(ShockLinkEcgRhythms.Rythm_VF, null, scenario1, null));
        }
    }
}
