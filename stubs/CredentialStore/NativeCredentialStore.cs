/*
 * STAND-IN for the Windows Credential Manager (advapi32 CredRead, CredWrite, CredFree), compiled
 * into the client in place of bralevia/NativeCredentialStore.cs when it is not built on Windows. It
 * keeps each credential as one line of a file under the user's application data folder, so the
 * client's own CredentialManager code runs unchanged. Not a secure store.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace bralevia
{
   internal static class NativeCredentialStore
   {
      private static string StorePath
      {
         get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quarolio", "credentials"); }
      }

      // A line holds the type, then the target, the user name and the secret, each in Base64.
      private static string[][] ReadAll()
      {
         if (!File.Exists(StorePath))
            return new string[0][];
         return File.ReadAllLines(StorePath).Select(l => l.Split('\t')).ToArray();
      }

      private static string Encode(string s)
      {
         return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));
      }

      private static string Decode(string s)
      {
         return Encoding.UTF8.GetString(Convert.FromBase64String(s));
      }

      public static bool CredRead(string target, CredentialType type, int reservedFlag, out IntPtr credentialPtr)
      {
         credentialPtr = IntPtr.Zero;
         var entry = ReadAll().FirstOrDefault(e => e[0] == type.ToString() && Decode(e[1]) == target);
         if (entry == null)
            return false;

         var secret = Convert.FromBase64String(entry[3]);
         var credential = new NativeCredential
         {
            Type = type,
            TargetName = target,
            UserName = Decode(entry[2]),
            CredentialBlobSize = (uint)secret.Length,
            CredentialBlob = Marshal.AllocHGlobal(secret.Length)
         };
         Marshal.Copy(secret, 0, credential.CredentialBlob, secret.Length);
         credentialPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeCredential)));
         Marshal.StructureToPtr(credential, credentialPtr, false);
         return true;
      }

      public static bool CredWrite(ref NativeCredential userCredential, uint flags)
      {
         var secret = new byte[userCredential.CredentialBlobSize];
         Marshal.Copy(userCredential.CredentialBlob, secret, 0, secret.Length);
         var type = userCredential.Type.ToString();
         var target = userCredential.TargetName;
         var lines = ReadAll().Where(e => !(e[0] == type && Decode(e[1]) == target))
            .Select(e => string.Join("\t", e)).ToList();
         lines.Add(string.Join("\t", type, Encode(target), Encode(userCredential.UserName), Convert.ToBase64String(secret)));
         Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
         File.WriteAllLines(StorePath, lines);
         return true;
      }

      public static void CredFree(IntPtr cred)
      {
         var credential = (NativeCredential)Marshal.PtrToStructure(cred, typeof(NativeCredential));
         Marshal.FreeHGlobal(credential.CredentialBlob);
         Marshal.DestroyStructure(cred, typeof(NativeCredential));
         Marshal.FreeHGlobal(cred);
      }
   }
}
