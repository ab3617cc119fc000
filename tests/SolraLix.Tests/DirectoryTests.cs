using System;
using System.IO;
using System.Linq;
using SolraLix;
using Xunit;

namespace SolraLix.Tests
{
    /// <summary>Active Directory and local users through Collect.GetData on the host files of data/ad.</summary>
    public class DirectoryTests
    {
        /// <summary>
        /// This is the text Collect puts in place of anonymised values.
        /// </summary>
        const string Anon = Collect.anon;

        /// <summary>
        /// Runs GetData on a host file of data/ad (edited into a copy when edit is given) with the
        /// settings "key=value"; Collect is created after them, as it reads CPAnonymous then.
        /// </summary>
        static Machine Run(string file, Func<string, string> edit, params string[] settings)
        {
            string host = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "ad", file);
            string copy = null;
            if (edit != null)
            {
                // Edits go to a temp copy, so the data file stays the same for the other cases.
                copy = Path.GetTempFileName();
                File.WriteAllText(copy, edit(File.ReadAllText(host)));
                host = copy;
            }
            string old = Environment.GetEnvironmentVariable("SOLRALIX_HOST");
            // SkipFileScan=true is added to every run. Splitting at the first '=' only lets a
            // value hold '='.
            var pairs = settings.Concat(new[] { "SkipFileScan=true" }).Select(s => s.Split(new[] { '=' }, 2)).ToList();
            try
            {
                Environment.SetEnvironmentVariable("SOLRALIX_HOST", host);
                Tools.AppConfig.setUseMyIni();
                foreach (var p in pairs) Tools.AppConfig.AddOrUpdate(p[0], p[1]);
                return new Collect().GetData().Machines.Machine[0];
            }
            finally
            {
                // Every setting is removed again so none leaks into the next test, since the
                // settings outlive this call.
                foreach (var p in pairs) Tools.AppConfig.remoteKVP(p[0]);
                Environment.SetEnvironmentVariable("SOLRALIX_HOST", old);
                if (copy != null) File.Delete(copy);
            }
        }

        [Fact]
        public void AdInventory()
        {
            ADContentElement ad = Run("domain.xml", null, "CPDoReadAD=true", "CPADAttributes=department").AD;

            Assert.Equal("10000000-0000-4000-8000-000000000000", ad.AD);
            Assert.Equal("t.example", ad.DNSRoot);
            var ou = Assert.Single(ad.OUs);
            Assert.Equal(new[] { "10000000-0000-4000-8000-000000000001", "OU=Staff,DC=t,DC=example", "Staff" },
                new[] { ou.objectGUID, ou.distinguishedName, ou.Name });
            var deleted = Assert.Single(ad.DeletedObjects);
            Assert.Equal("20000000-0000-4000-8000-000000000009", deleted.objectGUID);
            // The expected value has no DateTimeKind, so it is compared as plain date and time.
            Assert.Equal(new DateTime(2024, 2, 20, 14, 45, 0), deleted.whenChanged);
            // Persons only: neither the computer nor the deleted user.
            Assert.Equal(new[] { "Anna", "Ben" }, ad.Users.Select(u => u.Name));
            var anna = ad.Users[0];
            Assert.Equal(new[] { "20000000-0000-4000-8000-000000000001", "S-1-5-21-1-2-3-1105", "anna", "30000000-0000-4000-8000-000000000001" },
                new[] { anna.objectGUID, anna.Sid, anna.samAccountName, anna.msExchMailboxGuid });
            // Each DN is followed by CRLF, the last one included.
            Assert.Equal("CN=Billing-A,DC=t,DC=example\r\nCN=Other,DC=t,DC=example\r\n", anna.MemberOf);
            Assert.Equal(new[] { "Billing-A", "Billing-B", "Other" }, ad.Groups.Select(g => g.Name));
            // Billing groups only; Ben is in Billing-A through Billing-B.
            var names = ad.Groups.Select(g => new { g.objectGUID, g.Name }).Concat(ad.Users.Select(u => new { u.objectGUID, u.Name })).ToDictionary(x => x.objectGUID, x => x.Name);
            // The pairs are sorted, so only the set of memberships counts, not the order Collect
            // gives them in.
            Assert.Equal(new[] { "Billing-A>Anna", "Billing-A>Ben", "Billing-B>Ben" },
                ad.Memberships.Select(m => names[m.groupGUID] + ">" + names[m.memberGUID]).OrderBy(s => s));
        }

        // Bit 2 of userAccountControl disables the account; a zero lastLogon is left out of the
        // extra attributes; an attribute named like SID is decoded to text.
        [Theory]
        [InlineData("512", "133512345678901234", BOOLEAN.True, "lastLogon=133512345678901234 objectSid=S-1-5-21-1-2-3-1105")]
        [InlineData("514", "0", BOOLEAN.False, "objectSid=S-1-5-21-1-2-3-1105")]
        public void UserRules(string userAccountControl, string lastLogon, BOOLEAN enabled, string attributes)
        {
            // 514 is 512 with bit 2 set, so that row gives a disabled user. Replacing ">512<"
            // changes only the element text, not other numbers holding 512.
            var anna = Run("domain.xml", h => h.Replace(">512<", ">" + userAccountControl + "<").Replace("133512345678901234", lastLogon),
                "CPDoReadAD=true", "CPADAttributes=lastLogon;objectSid").AD.Users[0];

            Assert.Equal(enabled, anna.Enabled);
            // Attributes come out in the order CPADAttributes names them. lastLogon drops out when
            // it is 0.
            Assert.Equal(attributes, string.Join(" ", anna.ADAttributes.Select(a => a.name + "=" + a.Value)));
        }

        [Fact]
        public void LocalUsersOutsideADomain()
        {
            Machine machine = Run("nodomain.xml", null, "CPDoReadAD=true");

            Assert.Null(machine.AD);
            var user = Assert.Single(machine.General.LocalUsers);
            Assert.Equal(new[] { "S-1-5-21-9-9-9-1001", "kiosk", "Kiosk", "", @"D:\kiosk", "K:", "66082" },
                new[] { user.SID, user.Name, user.FullName, user.Description, user.HomeDirectory, user.HomeDirDrive, user.UserFlags });
            // 36 characters is the hyphenated GUID form: 32 hex digits and 4 hyphens.
            Assert.Equal(36, user.Guid.Length);
            var group = Assert.Single(user.Groups);
            Assert.Equal(new[] { "S-1-5-32-546", "Guests" }, new[] { group.SID, group.Value });
        }

        // AD is read on the PDC, elsewhere only with CPDoReadAD; local users are not read on a
        // domain controller.
        [Theory]
        [InlineData(false, false)]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void DomainControllerChecks(bool thisMachineIsPdc, bool doReadAD)
        {
            // Putting this machine's name in place of DC01 makes the PDC of the file this host.
            Machine machine = Run("domain.xml", h => thisMachineIsPdc ? h.Replace("DC01.", Environment.MachineName + ".") : h,
                "CPDoReadAD=" + doReadAD);

            Assert.Equal(thisMachineIsPdc || doReadAD, machine.AD != null);
            Assert.Equal(thisMachineIsPdc, machine.General.LocalUsers == null);
        }

        [Fact]
        public void Anonymising()
        {
            Machine machine = Run("domain.xml", null, "CPDoReadAD=true", "CPAnonymous=true");

            var anna = machine.AD.Users[0];
            // Sids are kept while names are replaced; samAccountName goes to null and givenName to
            // "".
            Assert.Equal(new[] { Anon, null, "", "S-1-5-21-1-2-3-1105" }, new[] { anna.Name, anna.samAccountName, anna.givenName, anna.Sid });
            var user = Assert.Single(machine.General.LocalUsers);
            Assert.Equal(new[] { Anon, Anon, Anon, "S-1-5-21-9-9-9-500" }, new[] { user.Name, user.FullName, user.Description, user.SID });
            // Unlike user SIDs, the SIDs of local groups are anonymised too.
            Assert.All(user.Groups, g => Assert.Equal(new[] { Anon, Anon }, new[] { g.SID, g.Value }));
        }
    }
}
