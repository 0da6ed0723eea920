/*
 * The advapi32 calls behind CredentialManager, kept apart so that builds for hosts without the
 * Windows credential store can put a stand-in in their place.
 */
using System;
using System.Runtime.InteropServices;

namespace bralevia
{
   internal static class NativeCredentialStore
   {
      [DllImport("Advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
      public static extern bool CredRead(string target, CredentialType type, int reservedFlag, out IntPtr credentialPtr);

      [DllImport("Advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
      public static extern bool CredWrite([In] ref NativeCredential userCredential, [In] uint flags);

      [DllImport("Advapi32.dll", EntryPoint = "CredFree", SetLastError = true)]
      public static extern void CredFree([In] IntPtr cred);
   }
}
