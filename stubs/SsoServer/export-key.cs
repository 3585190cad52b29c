// Stand-in for the SSO REST service (sign-in service), helper: prints the public key (RSA XML) of a key
// container in the machine key store, as BaseApp opens it (CspParameters, UseMachineKeyStore), creating the
// key pair first when the container is empty. Run with Mono: mono export-key.exe <containerName> [outFile]
using System;
using System.IO;
using System.Security.Cryptography;

class ExportKey
{
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: export-key.exe <containerName> [outFile]");
            return 2;
        }
        var csp = new CspParameters { KeyContainerName = args[0], Flags = CspProviderFlags.UseMachineKeyStore };
        using (var rsa = new RSACryptoServiceProvider(2048, csp))
        {
            rsa.PersistKeyInCsp = true;
            string xml = rsa.ToXmlString(false);
            if (args.Length > 1)
                File.WriteAllText(args[1], xml);
            else
                Console.WriteLine(xml);
        }
        return 0;
    }
}
