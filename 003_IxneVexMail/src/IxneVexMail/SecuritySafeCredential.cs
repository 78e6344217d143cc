/*
 * Runs a multi-round authentication exchange over native calls in zwvtxlfo. Initialize looks up
 * the named package, allocates an output buffer sized from its zgrsrfut field and, unless the
 * special or empty credentials apply, marshals user, domain and password into an unmanaged
 * identity block. GetNextToken is then called once per round: first with no input, later with each
 * token from the peer. It acquires the credential handle, calls zbqrfakx on the first round and
 * zbqrfaky afterwards, and copies out the bytes produced. IsCompleted tells the caller when to
 * stop, and Release frees the unmanaged blocks and handles.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Net.Sockets;

namespace IxneVexMail
{
    /// <summary>
    /// NTLM authentication
    /// </summary>
    internal sealed class SecuritySafeCredential
    {
        /// <summary>
        /// Set only after the matching native call succeeds, so Release closes just the handles
        /// that were actually filled.
        /// </summary>
        private bool m_hasCredential;
        private bool m_hasContext;
        /// <summary>
        /// Becomes true after the first successful GetNextToken round. It makes AcquireCredentials
        /// return early and switches GetNextToken to the follow-up call.
        /// </summary>
        private bool m_initialized;
        private zwvtxlfo.zewjukyx m_credentialHandle = new zwvtxlfo.zewjukyx();
        private zwvtxlfo.zewjukyx m_contextHandle = new zwvtxlfo.zewjukyx();
        /// <summary>
        /// Capacity advertised to the native call for each outgoing token, copied from the package
        /// information.
        /// </summary>
        private uint m_maxTokenSize = 0;
        private zwvtxlfo.zewjukyu m_authIdentity = new zwvtxlfo.zewjukyu();
        private bool m_completed;
        /// <summary>
        /// One block reused by every round. The bytes are copied out into a new array each time, so
        /// a returned token is not overwritten by the next call.
        /// </summary>
        private IntPtr m_outputBuffer = IntPtr.Zero;
        private string m_packageName = "";
        private IntPtr m_authData = IntPtr.Zero;
        /// <summary>
        /// Holds two zewjukyy structures and is passed to both the credential call and each context
        /// call.
        /// </summary>
        private IntPtr m_expiryTime = IntPtr.Zero;

        public SecuritySafeCredential()
        {
        }

        /// <summary>
        /// Must run before GetNextToken, because it sets the package name and the output buffer
        /// that GetNextToken relies on. A failed package lookup throws Win32Exception with the
        /// returned code.
        /// </summary>
        public void Initialize(string packageName, string username, string password)
        {
            m_packageName = packageName;
            IntPtr packageInfo = IntPtr.Zero;
            int error = 0;
            if ((error = zwvtxlfo.zbqrfakr(m_packageName, ref packageInfo)) != zwvtxlfo.zjnsvdiq)
                throw new Win32Exception(error);

            zwvtxlfo.zewjukyn credentialpack = (zwvtxlfo.zewjukyn)Marshal.PtrToStructure(packageInfo, typeof(zwvtxlfo.zewjukyn));
            // The native block is released right after it is copied, so only the managed copy is
            // read afterwards.
            zwvtxlfo.zbqrfaks(packageInfo);

            // + '\0'
            uint packagenamelen2 = (uint)(credentialpack.zgrsrfut + 1);
            // For example, a zgrsrfut of 12000 allocates 12001 bytes, while only 12000 are
            // advertised as capacity.
            m_outputBuffer = Marshal.AllocHGlobal((int)packagenamelen2);

            m_maxTokenSize = credentialpack.zgrsrfut;

            PrepareIdentity(username, password);
        }

        private void PrepareIdentity(string username, string password)
        {
            string user, domain;
            // When both values are "NTLM" in any letter case, no identity is built. m_authData
            // stays IntPtr.Zero and the credential call gets no explicit identity.
            if(string.Compare(username, "NTLM", true) == 0 &&
                string.Compare(password, "NTLM", true) == 0)
            {
                //For authenticating with default credentials
                return;
            }            

            if (string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password))
                return;

            //Use passed username, password and domain to get credentials.
            int ipos;
            if ((ipos = username.IndexOfAny(new char[] { '\\', '/' })) != -1)
            {
                domain = username.Substring(0, ipos).Trim();
                user = username.Substring(ipos + 1).Trim();
            }
            else if ((ipos = username.IndexOf('@')) != -1)
            {
                user = username.Substring(0, ipos).Trim();
                domain = username.Substring(ipos + 1).Trim();
            }
            else
            {
                // With no separator, the whole name is kept untrimmed and the domain is empty.
                user = username;
                domain = "";
            }

            m_authIdentity.zjbajxxm = zwvtxlfo.zjnsvdjp;
            m_authIdentity.zjbajxxg = Marshal.StringToBSTR(user);
            // Lengths are character counts taken from string.Length, not byte counts.
            m_authIdentity.zjbajxxh = (uint)user.Length;
            // An empty domain is passed as a null pointer with length 0.
            m_authIdentity.zjbajxxi = (domain.Length == 0) ? IntPtr.Zero : Marshal.StringToBSTR(domain);
            m_authIdentity.zjbajxxj = (uint)domain.Length;
            m_authIdentity.zjbajxxk = Marshal.StringToBSTR(password);
            m_authIdentity.zjbajxxl = (uint)password.Length;

            // Only the pointer values are copied into this block. The BSTRs they point to stay
            // referenced by m_authIdentity and are freed separately in Release.
            m_authData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zwvtxlfo.zewjukyu)));
            Marshal.StructureToPtr(m_authIdentity, m_authData, false);                
        }

        private void AcquireCredentials()
        {
            if (m_initialized)
                return;

            m_expiryTime = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(zwvtxlfo.zewjukyy)) * 2);

            int token;

            // A negative status is thrown as Win32Exception, and m_hasCredential stays false.
            token = zwvtxlfo.zbqrfakt(null, m_packageName, zwvtxlfo.zjnsvdhz,
                            IntPtr.Zero, m_authData, IntPtr.Zero, IntPtr.Zero,
                            ref m_credentialHandle, m_expiryTime);

            if (token < 0)
                throw new Win32Exception(token);

            m_hasCredential = true;
        }

        public bool IsCompleted
        {
            get
            {
                return m_completed;
            }
            private set
            {
                m_completed = value;
            }
        }
        
        /// <summary>
        /// Returns the bytes the native call wrote into the shared output buffer, with their count
        /// taken from the output descriptor after the call. A null or empty inputToken sends no
        /// input buffer.
        /// </summary>
        public byte[] GetNextToken(byte[] inputToken)
        {
            uint attrs = 0;
            uint contextAttrs = 0;
            
            IntPtr ptr1 = IntPtr.Zero;
            IntPtr ptr2 = IntPtr.Zero;
            IntPtr insecbufptr = IntPtr.Zero;

            AcquireCredentials();

            try
            {
                zwvtxlfo.zewjukyv outbuffer;
                
                int token;
                
                byte[] outsecbuf = null;
                byte[] output = null;                

                if (inputToken != null && inputToken.Length > 0)
                {
                    // One extra byte is allocated, but only inputToken.Length bytes are copied and
                    // advertised.
                    insecbufptr = Marshal.AllocHGlobal(inputToken.Length + 1);
                    Marshal.Copy(inputToken, 0, insecbufptr, inputToken.Length);
                    zwvtxlfn indesc = new zwvtxlfn();
                    indesc.zevbeold(new zwvtxlfo.zewjukyv
                    {
                        zqtmdrxu = (uint)(inputToken.Length),
                        zqtmdrxv = zwvtxlfo.zjnsvdjk,
                        zqtmdrxw = insecbufptr
                    });
                    ptr1 = indesc.zevbeolf(0u);                    
                }

                outbuffer = new zwvtxlfo.zewjukyv
                {
                    zqtmdrxu = m_maxTokenSize,
                    zqtmdrxv = zwvtxlfo.zjnsvdjk,
                    zqtmdrxw = m_outputBuffer
                };                

                zwvtxlfn outdesc = new zwvtxlfn();
                outdesc.zevbeold(outbuffer);
                ptr2 = outdesc.zevbeolf(0u);                                

                // On the first round the call gets no prior context and no input. Later rounds
                // pass the existing context and the peer's token.
                if (m_initialized)
                {
                    // subsequent call with the server's token
                    token = zwvtxlfo.zbqrfaky(ref m_credentialHandle, ref m_contextHandle, IntPtr.Zero, attrs,
                                                0, zwvtxlfo.zjnsvdjg, ptr1, 0, ref m_contextHandle, ptr2,
                                                ref contextAttrs, m_expiryTime);
                }
                else
                {
                    token = zwvtxlfo.zbqrfakx(ref m_credentialHandle, IntPtr.Zero, IntPtr.Zero, attrs,
                                                0, zwvtxlfo.zjnsvdjg, IntPtr.Zero, 0, ref m_contextHandle, ptr2,
                                                ref contextAttrs, m_expiryTime);
                }

                if (token < 0)
                    throw new Win32Exception(token);

                m_hasContext = true;

                // For status zjnsvdiu or zjnsvdit, zbqrfakz is run on the context and output
                // descriptor before the result is read. A negative result from it throws.
                if (token == zwvtxlfo.zjnsvdiu || token == zwvtxlfo.zjnsvdit)
                {
                    // complete the token
                    int completeStatus = zwvtxlfo.zbqrfakz(ref m_contextHandle, ptr2);
                    if (completeStatus < 0)
                        throw new Win32Exception(completeStatus);
                }
                
                // Reads the descriptor at ptr2 and follows its zuqyyyvp pointer to the first
                // buffer entry. That entry's zqtmdrxu gives the length of the produced token.
                zwvtxlfo.zewjukyv buffer = (zwvtxlfo.zewjukyv)Marshal.PtrToStructure(((zwvtxlfo.zewjukyw)Marshal.PtrToStructure(ptr2, typeof(zwvtxlfo.zewjukyw))).zuqyyyvp, typeof(zwvtxlfo.zewjukyv));

                if (!m_initialized)
                    m_initialized = true;
                
                // Statuses zjnsvdis and zjnsvdit mean another round is needed. Any other
                // non-negative status marks the exchange complete.
                IsCompleted = (token != zwvtxlfo.zjnsvdis) && (token != zwvtxlfo.zjnsvdit);

                // If zqtmdrxu reads 40, the first 40 bytes of m_outputBuffer are returned in a new
                // array.
                outsecbuf = new byte[buffer.zqtmdrxu];
                Marshal.Copy(m_outputBuffer, outsecbuf, 0,
                                outsecbuf.Length);
                output = outsecbuf;
                
                return output;
            }
            finally
            {
                // Runs on success and on exceptions alike, freeing the descriptors and the input
                // copy made for this round.
                if (ptr1 != IntPtr.Zero)
                    zwvtxlfn.zevbeoli(ref ptr1);

                if (ptr2 != IntPtr.Zero)
                    zwvtxlfn.zevbeoli(ref ptr2);
                
                if (insecbufptr != IntPtr.Zero)
                    Marshal.FreeHGlobal(insecbufptr);                
            }
        }

        /// <summary>
        /// Unmanaged blocks are freed and their pointers zeroed first. Then the context and
        /// credential handles are closed, and their flags are cleared.
        /// </summary>
        public void Release()
        {            
            if (m_authData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(m_authData);
                m_authData = IntPtr.Zero;
            }

            if (m_outputBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(m_outputBuffer);
                m_outputBuffer = IntPtr.Zero;
            }

            if (m_expiryTime != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(m_expiryTime);
                m_expiryTime = IntPtr.Zero;
            }

            if (m_hasContext)
            {
                zwvtxlfo.zbqrfala(ref m_contextHandle);
                m_hasContext = false;
            }

            if (m_hasCredential)
            {
                zwvtxlfo.zbqrfalb(ref m_credentialHandle);
                m_hasCredential = false;
            }

            // The BSTR pointers in m_authIdentity are not zeroed after being freed here.
            if (m_authIdentity.zjbajxxg != IntPtr.Zero)
                Marshal.FreeBSTR(m_authIdentity.zjbajxxg);

            if (m_authIdentity.zjbajxxi != IntPtr.Zero)
                Marshal.FreeBSTR(m_authIdentity.zjbajxxi);

            if (m_authIdentity.zjbajxxk != IntPtr.Zero)
                Marshal.FreeBSTR(m_authIdentity.zjbajxxk);
        }
    }    
}
