/*
 * Builds a minimal license from sign-up data and checks three cases: it validates, it fails once
 * its users field is changed, and null fails. The checks run in a separate application domain, and
 * the three results come back through named domain data slots that are read after DoCallBack.
 */
using System;
using BrileDex.iDSecure.Tools;
using Xunit;

namespace iDSecure.Tests
{
    public class LicenseTests
    {
        static void SignUpAndValidate()
        {
            var lic = License.LicencaMinima(new SignUpUserData { name = "Ana", email = "ana@example.com", company = "ACME", CNPJ = "", supplier = "" });
            AppDomain.CurrentDomain.SetData("valid", License.Validate(lic));
            lic.users = "999999";
            AppDomain.CurrentDomain.SetData("tampered", License.Validate(lic));
            AppDomain.CurrentDomain.SetData("none", License.Validate(null));
        }

        [Fact]
        public void MinimalLicenseValidates_TamperedDoesNot()
        {
            var domain = DbFixture.NewEntryDomain("licenca");
            try
            {
                domain.DoCallBack(SignUpAndValidate);
                Assert.True((bool)domain.GetData("valid"));
                Assert.False((bool)domain.GetData("tampered"));
                Assert.False((bool)domain.GetData("none"));
            }
            finally { AppDomain.Unload(domain); }
        }
    }
}
