/*
 * Groups signatures and images with flags for setting defaults and for VML; unlike the other
 * models, these members are public fields, not properties.
 */
using System.Collections.Generic;

namespace TELLERA.Protocols.ClientApp.ClientAppAPI5
{
    public class SignatureOutputListResult
    {
        public IEnumerable<SignatureOutput> Signatures;
        public IEnumerable<ImageOutput> Images;
        public bool SetDefaultSignature;
        public bool SetReplySignature;
        public bool Vml;
    }
}
