// Build-time tool (run by src/App.csproj before it resolves references):
//   retarget IN OUT [rename]  copies an assembly with its System.Drawing reference pointed at Mono.System.Drawing;
//                             with "rename" the assembly itself becomes Mono.System.Drawing (no public key).
//   pack DIR OUT NAMEFILE     zips DIR, encrypts it as EncryptedZipProvider reads it (IV + AES-256-CBC + HMAC-SHA256,
//                             keys from KeyDeriver) into OUT, and writes the manifest name the program opens to NAMEFILE.
using System.IO.Compression;
using System.Security.Cryptography;
using App;
using Mono.Cecil;

const string MonoDrawing = "Mono.System.Drawing";
switch (args[0])
{
    case "retarget":
    {
        var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(args[1])));
        using var asm = AssemblyDefinition.ReadAssembly(args[1], new ReaderParameters { AssemblyResolver = resolver });
        if (args.Length > 3 && args[3] == "rename")
        {
            asm.Name.Name = MonoDrawing;
            asm.Name.PublicKey = [];
            asm.Name.HasPublicKey = false;
            asm.MainModule.Name = MonoDrawing + ".dll";
            asm.MainModule.Attributes &= ~ModuleAttributes.StrongNameSigned;
        }
        foreach (var reference in asm.MainModule.AssemblyReferences.Where(r => r.Name == "System.Drawing"))
        {
            reference.Name = MonoDrawing;
            reference.PublicKeyToken = [];
        }
        asm.Write(args[2]);
        break;
    }
    case "pack":
    {
        using var zip = new MemoryStream();
        ZipFile.CreateFromDirectory(args[1], zip);
        (byte[] key, byte[] macKey) = KeyDeriver.DeriveKeys();
        using var aes = Aes.Create();
        aes.Key = key;
        byte[] iv = RandomNumberGenerator.GetBytes(16);
        byte[] payload = [.. iv, .. aes.EncryptCbc(zip.ToArray(), iv)];
        File.WriteAllBytes(args[2], [.. payload, .. HMACSHA256.HashData(macKey, payload)]);
        File.WriteAllText(args[3], Resources.Messages.iM());
        break;
    }
}
