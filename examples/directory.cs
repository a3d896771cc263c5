// The directory calls of 001 (DirectoryServicesAdapter) as its callers make them, against the local
// slapd that stands in for Active Directory. For Mono's csharp shell, from the checkout:
//   bash scripts/ldap.sh setup
//   dotnet build DirectoryServicesAdapter/DirectoryServicesAdapter.csproj -c Release -nologo -v q
//   MONO_PATH=DirectoryServicesAdapter/bin/Release csharp -r:DirectoryServicesAdapter.dll examples/directory.cs
// The domain names the directory server (host:port); the administrator is found as uid=Administrator.
using DirectoryServicesAdapter;

var directory = ManageDirectoryFactory.Create(DirectoryService.ActiveDirectory);
var domain = "127.0.0.1:" + (Environment.GetEnvironmentVariable("CENSUS_LDAP_PORT") ?? "3890");
var admin = "Administrator";
var adminPass = "Census.Admin1";

directory.CreateUser(domain, "ou=Students,dc=census,dc=example", "gina", "Gina", "Green", "Welcome.1", admin, adminPass, @"\\files\home\gina", true);
Console.WriteLine("gina exists: " + directory.IsUserExisting(domain, "gina", admin, adminPass));
directory.UpdateUserPassword(domain, "gina", "Gina.Pass2", admin, adminPass);
directory.AddUserToGroup(domain, "gina", "Teachers", admin, adminPass);
Console.WriteLine("gina in Teachers: " + directory.IsUserGroupMember(domain, "gina", "Teachers", admin, adminPass));
directory.ChangeUserOU(domain, "gina", "ou=Staff,dc=census,dc=example", admin, adminPass);
directory.LockUser(domain, "gina", admin, adminPass);
Console.WriteLine("gina locked after failed logons: " + directory.IsUserLocked(domain, "gina", admin, adminPass));
directory.UnlockUser(domain, "gina", admin, adminPass);
Console.WriteLine("gina locked after unlocking: " + directory.IsUserLocked(domain, "gina", admin, adminPass));
directory.DisableAccount(domain, "gina", admin, adminPass);
Console.WriteLine("gina enabled: " + directory.IsAccountEnabled(domain, "gina", admin, adminPass));
directory.EnableAccount(domain, "gina", admin, adminPass);
Console.WriteLine("gina enabled: " + directory.IsAccountEnabled(domain, "gina", admin, adminPass));
directory.SetHomeDirectory(domain, "gina", admin, adminPass, @"\\files\staff\gina");
directory.RemoveUserFromGroup(domain, "gina", "Teachers", admin, adminPass);
Console.WriteLine("gina in Teachers: " + directory.IsUserGroupMember(domain, "gina", "Teachers", admin, adminPass));
directory.DeleteUser(domain, "gina", admin, adminPass);
Console.WriteLine("gina exists: " + directory.IsUserExisting(domain, "gina", admin, adminPass));
