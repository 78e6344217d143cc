namespace MWP_API
{
	/// <summary>
	/// These are the enumueration bit-flags that
	/// represent that type of event that was received
	///
	/// NOTE: This is a human representation of bit-flag
	///       integers that are defined in mwpconst.h
	/// </summary>
	public enum eFilterTest
	{
		/// <summary>
		/// These are bit flags, so tests can be ORed together. eFilterTestAll sets every bit in the
		/// low byte, which includes all the single flags.
		/// </summary>
		eFilterTestAll		= 0xff,
		/// <summary>
		/// The values must stay equal to the native engine's flag integers.
		/// </summary>
		eFilterTestBayes	= 0x01,
		eFilterTestRBL		= 0x02,
		eFilterTestFirstAlert	= 0x04,
		eFilterTestLists	= 0x08,
		eFilterTestIntuition	= 0x10,
		eFilterTestRegEx	= 0x20,
		eFilterDefaultRegEx	= 0x40
	}

	/// <summary>
	/// These are sequential action codes, not flags, and cannot be combined.
	/// </summary>
	public enum eRecycleBinAction
	{
		eRecycleBinShowAll			= 0x01,
		eRecycleBinShowDeleted		= 0x02,
		eRecycleBinShowNotDeleted	= 0x03,
		eRecycleBinDeleteAll		= 0x04,
		eRecycleBinDeleteDeleted	= 0x05,
		eRecycleBinDeleteUndeleted	= 0x06,
		eRecycleBinShowSpam			= 0x07,
		eRecycleBinShowNotSpam		= 0x08,
		eRecycleBinDeleteSpam		= 0x09,
		eRecycleBinDeleteNotSpam	= 0x0a,
		eRecycleBinDeleteItem		= 0x0b,
		eRecycleBinExportEmail		= 0x0c,
		eRecycleBinDeleteUIDlist	= 0x0d,
		eRecycleBinPurgeExpired		= 0x0e,
		/// <summary>
		/// eRecycleBinDateSearch lies above the low byte, apart from the sequential codes 0x01 to
		/// 0x0f.
		/// </summary>
		eRecycleBinDateSearch		= 0x100,
		/// <summary>
		/// This continues the run after eRecycleBinPurgeExpired (0x0e), even though it is declared
		/// last.
		/// </summary>
		eDeleteAccountDataForAccounts = 0x0f
	}

	/// <summary>
	/// These values are command codes, so reordering the members would change what the engine
	/// receives.
	/// </summary>
	public enum eBlacklistCommand
	{
		eDeleteBlacked		= 0x00,
		eAddBlacked			= 0x01,
		eGetBlackList		= 0x02,
		eFindBlackend		= 0x03,
		eEditBlackend		= 0x04,
		eExportBlackList	= 0x05,
		eImportBlackList	= 0x06,
		ePurgeBlackList		= 0x07
	}

	public enum eFriendsCommand
	{
		eDeleteFriend		= 0x00,
		eAddFriend			= 0x01,
		eGetFriendsList		= 0x02,
		eFindFriend			= 0x03,
		eEditFriend			= 0x04,
		eExportFriendsList	= 0x05,
		eImportFriendsList	= 0x06,
		ePurgeFriendsList	= 0x07
	}

	public enum eFilterAssign
	{
		/// <summary>
		/// -1 marks a message no filter has classified. Spam and not-spam use 0 and 1.
		/// </summary>
		eNotAssigned = -1,
		eSpam	= 0x00,
		eNotSpam = 0x01
	}

	public enum eDeleteReason
	{
		/// <summary>
		/// -1 is the not-deleted state, so eDelete being 0 is not the default.
		/// </summary>
		eNotDeleted = -1,
		eDelete = 0x00
	}

	public enum eLoginType
	{
		/// <summary>
		/// Codes 0x0002 and 0x0003 are unused between the POP3 and SMTP groups.
		/// </summary>
		ePOP3_Clear		= 0x0000,
		ePOP3_AuthLogin = 0x0001,

		eSMTP_Plain		= 0x0004,
		eSMTP_AuthLogin	= 0x0005,
		eSMTP_Auto		= 0x0006,
		eSMTP_NTLM		= 0x0007,
		eSMTP_CRAM5		= 0x0008,
		eSMTP_TLS		= 0x0009,
		eSMTP_NoAuth	= 0x000a,
        eIMAP_Clear		= 0x000b,

	}

	public enum eSSLmode
	{
		eNotSSL	= 0x0000,
		eUseSSL = 0x0001
	}

	public enum eAccountType
	{
		 /// <summary>
		 /// These take the implicit values 0, 1 and 2.
		 /// </summary>
		 ePOP3,
		 eIMAP4,
		 eSMTP
	}

	public enum eNotifyEventId
	{
		/// <summary>
		/// -1 is the watchdog ID, shown as ffff in the comment's 16-bit form. The other IDs come
		/// from the engine, so gaps or renumbering would misroute events.
		/// </summary>
		eAPPwatchDog					= -1,	//ffff

		//MSG_ACCOUNT_EXCEPTION
		eAccountException				= 0x0, //POP3
		eAccountLOGIN					= 0x1,
		eAccountLIST					= 0x2,
		eAccountUIDL					= 0x3,
		eAccountTOP						= 0x4,
		eAccountRETR					= 0x5,
		eAccountQUIT					= 0x6,
		eAccountFetchLIST				= 0x7,
		eAccountFetchUIDL				= 0x8,

		//MSG_ACCOUNT_EXCEPTION
		eServerReady					= 0x9,
		eCachingActive					= 0xa,
		eCachingComplete				= 0xb,
		eUpdateCacheActive				= 0xc,
		eUpdateCacheComplete			= 0xd,

		//FLAG_MSG_RECYLE_BIN
		eRecycleBinActionComplete		= 0xe,

		// FOR IMAP
		eAccountFetchIMAP_UIDs			= 0xf,
		eAccountFetchIMAP_FolderList	= 0x10,
		eAccountFetchIMAP_Capability	= 0x11,

		eAccountFetchUIDlist			= 0x12,

		eAccountFetchStart				= 0x13,	//start fetch only, url shows that
		eAccountFetchStop				= 0x14,

		eAccountWashStart				= 0x15,
		eAccountWashStop				= 0x16,

		eAccountRBLstart				= 0x17, // start fetch only, url shows that
		eAccountRBLstop					= 0x18,

		eAccountFirstAlertStart			= 0x19,
		eAccountFirstAlertStop			= 0x1a,
		eAccountFirstAlertUploadStart	= 0x1b,
		eAccountFirstAlertUploadStop	= 0x1c,
		eAccountFirstAlertUploadResponse= 0x1d,

		ePurgeCacheComplete				= 0x1e,

		eSendProgress					= 0x1f,
		eFetchProgress					= 0x20,
		eMemCacheSize					= 0x21,
		eCmdResponseProgress			= 0x22,

		eFetchIntegratorStatus			= 0x23,
		eAccountFetchCAPA				= 0x24,
		eFilterBuilt					= 0x25,

		eAPOPfailed						= 0x26,
		eWashIntegratorStatus			= 0x27,

        eSupportEmailSent               = 0x28,
        eSupportEmailFailed             = 0x29,


		eDatabaseUpdateStatus			= 0x2a,
		eListPurgeDone					= 0x2b,

	    /// <summary>
	    /// This ID is still reserved so that later values keep their numbers.
	    /// </summary>
	    eFirstAlertWatchdogTimeoutDEPRICATED = 0x2c,	//in 8.0.0.44.3 FirstAlert watchdog reset one-time request 

	    eAccountRBLfinishPeriodTick		= 0x2d, // post response gathering when wash caused RBL to finish
		eAccountRBLfinishPeriodTimeout	= 0x2e, // post response gathering when wash caused RBL to finish

		eAccountFirstAlertfinishPeriodTick = 0x2f, // post response gathering when wash caused Firstalert to finish
		eAccountFirstAlertfinishPeriodTimeout = 0x30, // post response gathering when wash caused Firstalert to finish
		eMemCacheBatchBegin				   = 0x31,
		eMemCacheBatchDone				   = 0x32
	}


	/// <summary>
	/// Used by the EmailLogCallback delegate to
	/// indicate the indiviual LOG categories
	/// As of v2.1.2.11, we only use logging for PHY. MWP
	/// no longer uses the log, rather the event mechanism
	/// to get information internally from MAPIWashPro
	/// </summary>
	/// <remarks>This enum is used internally by PHY</remarks>
	public enum LogLevel
	{
		/// <summary>
		/// Each level is a single bit, so levels can be combined into a mask. 0x04 and 0x0800 are
		/// unused.
		/// </summary>
		DEPRICATEDmsglines = 0x01,
		events		= 0x02,
		database	= 0x08,
		debug		= 0x10,
		info		= 0x20,
		warning		= 0x40,
		error		= 0x80,
		POPprotocol = 0x0100,
		IMAPprotocol = 0x0200,
		SMTPprotocol = 0x0400,
		POPmsglines = 0x1000,
		IMAPmsglines = 0x2000,
		SMTPmsglines = 0x4000,
		FilterLines	= 0x8000
	}

	public enum eLogLevel
	{
		/// <summary>
		/// These are ordered severities, not flags, with higher values meaning more severe.
		/// </summary>
		debugThread = 0x00,
		debug		= 0x01,
		info		= 0x02,
		warning		= 0x03,
		error		= 0x04
	}

	public enum  eOptionBits
	{
		eNoOptions	= 0x00,
		eUsePipelining = 0x01
	}

	/// <summary>
	/// Used by the EmailFilterStack class methods
	/// LEARN and EVALUATE.
	/// </summary>
	public enum FilterOptionsClass
	{
		/// <summary>
		/// Starting at 1 makes the members 1 to 5 in order. They are not bit flags, so adding a
		/// member in the middle shifts the later values.
		/// </summary>
		Bayes=1,
		FirstAlert,
		RBL,
		RegEx,
		Lists
	};
}
