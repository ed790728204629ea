/*
 * Checks the domain helpers without a plug-in or window: the settings reader and checker on a
 * board settings XML, the error-text parser built from what that reader fills, and the equality
 * and cloning of kitchen items. Each settings case formats the one template through Read, so the
 * cases differ only in the internal number count and in whether the old-orders timeout parameter
 * is present. ErrorParser then takes the ExceptionSettings filled by that same read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brarovo.Front.Api.Lightning.Domain.Config.SettingTypes;
using Brarovo.Front.Api.Lightning.Domain.Helpers;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Config;
using Xunit;

namespace Lightning.Tests
{
    public class DomainTests
    {
        /// <summary>
        /// A string.Format template: {0} becomes the InternalNumberCount value and {1} a whole
        /// extra line, which the tests fill with the OldOrdersMessageTimeout Param or leave empty.
        /// Literal braces are doubled for the formatting, so after Read the retry text holds
        /// {TryCount} and {MaxRetryGetDataFromBraratro} with single braces.
        /// </summary>
        private const string BoardSettings = @"<SettingsFrontMiniOrb>
  <Section name=""FrontOrbSettings"">
    <Param name=""ShowCursor"" value=""true""/>
    <Param name=""AlwaysOnTop"" value=""false""/>
    <Param name=""ManualResetTimeoutInSeconds"" value=""10""/>
    <Param name=""WarningSeconds"" value=""90""/>
    <Param name=""OrderDisplayDurationAfterResetInSeconds"" value=""5""/>
    <Param name=""InternalNumberCount"" value=""{0}""/>
    <Param name=""ExternalNumberCount"" value=""4""/>
    <Param name=""ExternalNumberCountMOP"" value=""4""/>
    <Param name=""DesiredScreenIndex"" value=""0""/>
    <Section name=""DeliveryPrefix""><Param name=""Yandex"" value=""Y""/></Section>
    <Param name=""ShowOrdersWithTagLocatorOrTable"" value=""false""/>
    <Param name=""MaximalPluginNotAvaialableTime"" value=""60""/>
    {1}
  </Section>
  <Section name=""ExceptionSettings"">
    <Param name=""MaxRetryGetDataFromBraratro"" value=""3""/>
    <Param name=""TimeSleepWithException"" value=""5""/>
    <Section name=""RetryText"">
      <Param name=""RetryGetDataFromBraratro"" value=""try {{TryCount}} of {{MaxRetryGetDataFromBraratro}}""/>
      <Param name=""EndAttemptGetDataFromBraratro"" value=""no more tries""/>
    </Section>
    <Section name=""ExternalException""><Param name=""E1"" value=""external one""/></Section>
    <Section name=""InternalException""><Param name=""I1"" value=""internal one""/></Section>
  </Section>
  <Section name=""Pipes"">
    <Param name=""MainServer"" value="".""/>
    <Param name=""ConnectionTimeout"" value=""2""/>
    <Param name=""ConnectionAttempts"" value=""0""/>
  </Section>
  <Section name=""EventLogging"">
    <Param name=""SourceName"" value=""Lightning""/>
    <Param name=""JournalName"" value=""Application""/>
    <Param name=""DebugEventLogging"" value=""false""/>
  </Section>
  <Section name=""DepartmentName""><Param name=""Kitchen"" value=""1""/></Section>
</SettingsFrontMiniOrb>";

        /// <summary>
        /// Fills a fresh SettingsFrontMiniOrb from the formatted XML, then checks the root element
        /// of the same parsed document against the settings type and its default settings file.
        /// Both results are returned, so one read serves value tests and check tests alike.
        /// </summary>
        private static (SettingsFrontMiniOrb Settings, Brarovo.Front.Api.Lightning.Domain.Entities.SettingsErrorInfo Check) Read(
            string internalNumberCount, string oldOrdersMessageTimeout)
        {
            var settings = new SettingsFrontMiniOrb();
            var xml = string.Format(BoardSettings, internalNumberCount, oldOrdersMessageTimeout);
            var doc = SettingsReader.ReadFromText(xml, settings);
            var check = SettingsReader.CheckAllParametersInXmlBySettings(typeof(SettingsFrontMiniOrb),
                doc.GetElementsByTagName(nameof(SettingsFrontMiniOrb)).Item(0), SettingsFrontMiniOrb.DefaultSettingsFile);
            return (settings, check);
        }

        [Fact]
        public void SettingsReaderFillsSectionsListsAndNestedSections()
        {
            // With a count of 3 and the timeout line present, the check must be clean. Nested
            // sections are read either as name/value lists (DeliveryPrefix, ExternalException,
            // DepartmentName) or as an object (RetryText).
            var (settings, check) = Read("3", @"<Param name=""OldOrdersMessageTimeout"" value=""30""/>");

            Assert.Empty(check.Errors);
            Assert.Empty(check.Warnings);
            Assert.Equal(3, settings.FrontOrbSettings.InternalNumberCount);
            Assert.Equal(90, settings.FrontOrbSettings.WarningSeconds);
            Assert.Equal("Y", settings.FrontOrbSettings.DeliveryPrefix.Single().Value);
            Assert.Equal(2, settings.Pipes.ConnectionTimeout);
            Assert.Equal("no more tries", settings.ExceptionSettings.RetryText.EndAttemptGetDataFromBraratro);
            Assert.Equal("external one", settings.ExceptionSettings.ExternalException.Single().Value);
            Assert.Equal("Kitchen", settings.DepartmentName.Single().Name);
        }

        [Fact]
        public void SettingsCheckReportsMissingParametersAsErrorsAndValuesOverTheLimitAsWarnings()
        {
            // An empty {1} drops the timeout Param entirely, which must be reported as an error
            // naming it. With the Param back and the count raised from 3 to 9, only a warning for
            // InternalNumberCount is expected.
            var missing = Read("3", "").Check;
            Assert.Contains(missing.Errors, e => e.Contains("OldOrdersMessageTimeout"));

            var tooLarge = Read("9", @"<Param name=""OldOrdersMessageTimeout"" value=""30""/>").Check;
            Assert.Empty(tooLarge.Errors);
            Assert.Contains(tooLarge.Warnings, w => w.Contains("InternalNumberCount"));
        }

        [Fact]
        public void ErrorParserFillsRetryTextAndMapsErrorNames()
        {
            var settings = Read("3", @"<Param name=""OldOrdersMessageTimeout"" value=""30""/>").Settings.ExceptionSettings;
            var parser = new ErrorParser(settings);

            // The placeholders take the try number and the maximum, so (2, 5) gives "try 2 of 5".
            // A maximum of 0 puts бесконечно where the number would be, and true as the last
            // argument returns the end-of-tries text instead.
            Assert.Equal("try 2 of 5", parser.GetRetryText(2, 5));
            Assert.Equal("try 1 of бесконечно", parser.GetRetryText(1, 0));
            Assert.Equal("no more tries", parser.GetRetryText(3, 3, true));
            // "i1" finds the I1 entry, so names match regardless of case. A name with no entry
            // comes back unchanged, and with no RetryText section the retry text is empty.
            Assert.Equal("internal one", parser.GetInternalErrorText("i1"));
            Assert.Equal("unknown", parser.GetExternalErrorText("unknown"));
            Assert.Equal(string.Empty, new ErrorParser(new ExceptionSettings { RetryText = null }).GetRetryText(1, 1));
        }

        /// <summary>
        /// Builds a modifier known only by its product number, with an amount of 1 unless one is
        /// given.
        /// </summary>
        private static ModifierDto Modifier(string number, int amount = 1) =>
            new ModifierDto { Amount = amount, Product = new ProductDto { Number = number } };

        [Fact]
        public void ModifierListsThatDifferInOneModifierAreNotEqual()
        {
            var twice = new KitchenItemProductDto { Modifiers = new List<ModifierDto> { Modifier("1"), Modifier("1") } };
            // Matching product numbers in the same order are not enough: an amount of 2 against 1
            // must make the lists differ. The other comparison must likewise notice a 3 where a 2
            // stood.
            Assert.False(twice.IsModifiersEquals(new List<ModifierDto> { Modifier("1"), Modifier("1", 2) }));
            Assert.True(twice.IsModifiersEquals(new List<ModifierDto> { Modifier("1"), Modifier("1") }));

            var item = new KitchenItemProductDto { Modifiers = new List<ModifierDto> { Modifier("1"), Modifier("2") } };
            Assert.False(item.IsEqualsModifiersWithoutDeleteAndArrowCheck(new List<ModifierDto> { Modifier("1"), Modifier("3") }));
        }

        [Fact]
        public void AClonedItemKeepsItsCookingPlace()
        {
            var item = new KitchenItemProductDto { CookingPlace = "Гриль", Modifiers = new List<ModifierDto>() };
            // Clone returns object, hence the cast; the cooking place must survive the copy.
            Assert.Equal("Гриль", ((KitchenItemProductDto)item.Clone()).CookingPlace);
        }
    }
}
