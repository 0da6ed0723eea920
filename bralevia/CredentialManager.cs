/*
 * Reads and writes generic credentials of the Windows Credential Manager through the three native
 * calls of NativeCredentialStore. A credential that is missing reads as null.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace bralevia
{
   /// <summary>
   /// ReadCredential asks CredRead for a generic credential by target name and copies the native
   /// block into NativeCredential. It keeps only the user name and frees the block with CredFree
   /// even when copying throws. WriteCredential puts the secret as UTF-16 into COM task memory and
   /// passes it to CredWrite, then frees that memory whether or not the write succeeds. The secret
   /// is never read back.
   /// </summary>
   public class Credential
   {
      public string UserName { get; set; }
   }

   public static class CredentialManager
   {
      // CRED_PERSIST_LOCAL_MACHINE: kept across logons for this user on this machine.
      private const uint PersistLocalMachine = 2;

      /// <summary>
      /// Only the return value of CredRead is checked, so a missing target and any other failed
      /// read both give null.
      /// </summary>
      public static Credential ReadCredential(string applicationName)
      {
         IntPtr nCredPtr;
         if (!NativeCredentialStore.CredRead(applicationName, CredentialType.Generic, 0, out nCredPtr))
            return null;

         try
         {
            var nativeCredential = (NativeCredential)Marshal.PtrToStructure(nCredPtr, typeof(NativeCredential));
            return new Credential { UserName = nativeCredential.UserName };
         }
         finally
         {
            NativeCredentialStore.CredFree(nCredPtr);
         }
      }

      public static void WriteCredential(string applicationName, string userName, string secret)
      {
         // CredentialBlobSize counts bytes of UTF-16 without a terminating null, so "abc" gives 6.
         // A null secret throws at secret.Length, before any memory is allocated.
         var credential = new NativeCredential
         {
            Type = CredentialType.Generic,
            TargetName = applicationName,
            UserName = userName,
            CredentialBlobSize = (uint)(secret.Length * 2),
            CredentialBlob = Marshal.StringToCoTaskMemUni(secret),
            Persist = PersistLocalMachine
         };
         try
         {
            // SetLastError on the import keeps the error code of the failed call for
            // GetLastWin32Error.
            if (!NativeCredentialStore.CredWrite(ref credential, 0))
               throw new Win32Exception(Marshal.GetLastWin32Error());
         }
         finally
         {
            Marshal.FreeCoTaskMem(credential.CredentialBlob);
         }
      }
   }

   // The CREDENTIAL structure of advapi32.
   [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
   internal struct NativeCredential
   {
      /// <summary>
      /// Sequential layout maps these fields in order onto the native structure, so reordering them
      /// breaks both PtrToStructure and CredWrite.
      /// </summary>
      public uint Flags;
      public CredentialType Type;
      public string TargetName;
      public string Comment;
      public long LastWritten;
      public uint CredentialBlobSize;
      public IntPtr CredentialBlob;
      public uint Persist;
      public uint AttributeCount;
      public IntPtr Attributes;
      public string TargetAlias;
      public string UserName;
   }
}
