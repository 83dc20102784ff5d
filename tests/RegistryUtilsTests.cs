using System;
using Melsania;
using Xunit;

namespace tests {
    public class RegistryUtilsTests {

        public RegistryUtilsTests() {
            RegistryUtils.GetSetInstanceId();
        }

        [Fact]
        public void KeepsTheInstallationFacts() {
            var instanceId = RegistryUtils.GetSetInstanceId();
            Assert.Equal(instanceId, RegistryUtils.GetSetInstanceId());
            Assert.True(Guid.TryParse(instanceId, out _));

            RegistryUtils.SetRegistryInstallerPid(4242);
            Assert.Equal(4242, RegistryUtils.GetRegistryInstallerPid());
            RegistryUtils.ClearRegistryInstallerPid();
            Assert.Null(RegistryUtils.GetRegistryInstallerPid());

            RegistryUtils.TouchLastUpdateDateNonAdmin(new DateTime(2024, 3, 9));
            Assert.Equal("20240309", RegistryUtils.GetLastUpdateDateNonAdmin());

            RegistryUtils.SetInstallChannel(true);
            Assert.Equal(RegistryUtils.WEBSITE_CHANNEL_NAME, RegistryUtils.GetInstallChannel());

            RegistryUtils.DeleteUserAppProperty(RegistryUtils.GeoRegistryKeyName);
            RegistryUtils.SetInstalledCountryCodeIfMissing("IT");
            RegistryUtils.SetInstalledCountryCodeIfMissing("FR");
            Assert.Equal("IT", RegistryUtils.GetInstallGeo());

            RegistryUtils.SetUserAppPropertyIfNotNull("ip_ichext", "True");
            Assert.True(RegistryUtils.GetInstallPreferenceExtensionAdditionEnabled());
            RegistryUtils.SetUserAppPropertyIfNotNull("ip_ichext", "yes");
            Assert.False(RegistryUtils.GetInstallPreferenceExtensionAdditionEnabled());
        }

        [Fact]
        public void FirstInstallDateIsNeverOverwritten() {
            RegistryUtils.DeleteUserAppProperty(RegistryUtils.InstallDateRegistryKeyName);

            RegistryUtils.SetInstalledDate(new DateTime(2023, 1, 2));
            RegistryUtils.SetInstalledDate(new DateTime(2024, 5, 6));
            Assert.Equal(new DateTime(2023, 1, 2), RegistryUtils.GetInstalledDate());

            RegistryUtils.SetUserAppPropertyIfNotNull(RegistryUtils.InstallDateRegistryKeyName, "garbage");
            RegistryUtils.SetInstalledDate(new DateTime(2024, 5, 6));
            Assert.Equal(new DateTime(2014, 7, 10), RegistryUtils.GetInstalledDate());
        }

        [Fact]
        public void FailedPreferenceRunsFourTimesThenIsCleanedUp() {
            RegistryUtils.SetUserAppPropertyIfNotNull("ip_test", "value");
            var runs = 0;
            for (var i = 0; i < 5; i++) {
                RegistryUtils.HandleInstallPreference("ip_test", v => { runs++; throw new Exception(v); });
            }

            Assert.Equal(4, runs);
            Assert.Null(RegistryUtils.GetUserAppPropertyOrNull("ip_test"));
            Assert.Null(RegistryUtils.GetUserAppPropertyOrNull("att_ip_test"));
        }

        [Fact]
        public void SucceededPreferenceIsCleanedUpAfterOneRun() {
            RegistryUtils.SetUserAppPropertyIfNotNull("ip_once", "value");
            string seen = null;

            RegistryUtils.HandleInstallPreference("ip_once", v => seen = v);
            RegistryUtils.HandleInstallPreference("ip_once", v => seen = "again");

            Assert.Equal("value", seen);
            Assert.Null(RegistryUtils.GetUserAppPropertyOrNull("ip_once"));
            Assert.Null(RegistryUtils.GetUserAppPropertyOrNull("att_ip_once"));
        }

        [Fact]
        public void ExtensionPolicyIsWrittenOnlyWhenUnset() {
            // An install run by another test may have set it already.
            var wasSet = RegistryUtils.ExtTypSuppressionSet();
            Assert.Equal(!wasSet, RegistryUtils.ExtensionTypSuppessorRegKeyCheckSet());
            Assert.True(RegistryUtils.ExtTypSuppressionSet());
            Assert.False(RegistryUtils.ExtensionTypSuppessorRegKeyCheckSet());
        }
    }
}
