using System;
using BrileDex.iDSecure.Tools;
using Xunit;

namespace iDSecure.Tests
{
    public class LicenseTests
    {
        // A licença mínima usa a versão do executável (Assembly.GetEntryAssembly): roda como o programa roda,
        // num domínio que executou o iDSecure.exe.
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
            string exe = typeof(License).Assembly.Location;
            var setup = new AppDomainSetup { ApplicationBase = System.IO.Path.GetDirectoryName(exe), ConfigurationFile = exe + ".config" };
            var domain = AppDomain.CreateDomain("iDSecure", null, setup);
            try
            {
                domain.ExecuteAssembly(exe);
                domain.DoCallBack(SignUpAndValidate);
                Assert.True((bool)domain.GetData("valid"));
                Assert.False((bool)domain.GetData("tampered"));
                Assert.False((bool)domain.GetData("none"));
            }
            finally { AppDomain.Unload(domain); }
        }
    }
}
