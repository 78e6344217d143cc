/*
 * Base class of zwvtxldp: it holds public SMTP-transfer fields and a private SocketConnection
 * exposed read-only through Connection, which zwvtxldp's own m_oConnection field shadows.
 */
using System.Net.Sockets;
using IxneVexMail;
using System.Security.Cryptography;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using CryptoHelper;

internal class zwvtxldz
{

	public SmtpMailInfo _CurrentMailInfo = null;

    public String _CurrentData;

	public String _CurrentCmd;

	public SmtpMailTransfer _Transfer;

	private SocketConnection m_oConnection = null;

	public bool _SupportReceipt;
        public SocketConnection Connection
        {
            get { return m_oConnection; }
        }


    }
