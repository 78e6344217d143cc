/*
 * Read-only payload classes for the MWP events. Each class takes every value through one
 * constructor, keeps it in a private field and returns it from a get-only property. The
 * per-message classes (fetch, delete, wash, RBL, first alert, regex, sent) carry a UID, account,
 * sender, recipient, subject, size and user. The completion classes carry counts for one account's
 * run. The exception, message and notify classes carry text plus an account id. Every class also
 * holds an XmlDocument by reference, and nothing is validated or copied, so a null or out-of-range
 * argument is returned exactly as passed.
 */
using System;
using System.Xml;

namespace MWP_API
{
   /// <summary>
   /// Parameters for the FetchMailEvent
   /// </summary>
   public class FetchMailEventArgs : EventArgs
   {
      /// <summary>
      /// These initializers are not visible through the properties, because the only constructor
      /// assigns every field in this class.
      /// </summary>
      private string m_AccountNameText    = string.Empty;
      /// <summary>
      /// Kept apart from m_AccountNameText. The two come from separate constructor arguments and
      /// are exposed as AccountName and AccountText.
      /// </summary>
      private string m_AccountName        = string.Empty;
      private string m_UID                = string.Empty;
      private string m_Date               = string.Empty;
      private string m_From               = string.Empty;
      private string m_To                 = string.Empty;
      private string m_Subject            = string.Empty;
      private string m_User               = string.Empty;
      /// <summary>
      /// The empty document created here is replaced by the constructor's argument. A null argument
      /// therefore makes Xml return null, not an empty document.
      /// </summary>
      private XmlDocument m_Xml           = new XmlDocument();
      /// <summary>
      /// Holds -1 only before the constructor runs. Size and DownloadPeriod then return whatever
      /// int the caller passed, with no range check.
      /// </summary>
      private int m_Size                  = -1;
      private int m_DownloadPeriod        = -1;

      /// <summary>
      /// The order is UID, then the account display text, then the account name, then Date, From,
      /// To and Subject. All of these are strings, so passing two of them transposed still compiles
      /// and mislabels the data silently.
      /// </summary>
      public FetchMailEventArgs(string UID, string AccountNameText, string AccountName, string Date, string From, string To, string Subject, int Size, string User, int DownloadPeriod, XmlDocument Xml)
      {
         m_UID                = UID;
         m_AccountNameText    = AccountNameText;
         m_AccountName        = AccountName;
         m_Date               = Date;
         m_From               = From;
         m_To                 = To;
         m_Subject            = Subject;
         // Stores the caller's reference, not a copy. Edits made to the document afterwards by the
         // raiser or by any handler are seen by everyone holding these arguments.
         m_Xml                = Xml;
         m_Size               = Size;
         m_User               = User;
         m_DownloadPeriod     = DownloadPeriod;
      }

      public string UID                { get { return m_UID; }              }
      /// <summary>
      /// Exposes m_AccountNameText under the name AccountText; this class has no property called
      /// AccountNameText.
      /// </summary>
      public string AccountText        { get { return m_AccountNameText; }  }
      public string AccountName        { get { return m_AccountName; }      }
      public string Date               { get { return m_Date; }             }
      public string To                 { get { return m_To; }               }
      public string From               { get { return m_From; }             }
      public string Subject            { get { return m_Subject; }          }
      public int    Size               { get { return m_Size; }             }
      public string User               { get { return m_User; }             }
      /// <summary>
      /// Returned as given; a caller that passes -1 makes it indistinguishable from the field's
      /// initial value.
      /// </summary>
      public int    DownloadPeriod     { get { return m_DownloadPeriod; }   }
      public XmlDocument Xml           { get { return m_Xml; }              }
   }

   /// <summary>
   /// Parameters for the DeleteMailEvent
   /// </summary>
   public class DeleteMailEventArgs : EventArgs
   {
      /// <summary>
      /// Same data as the fetch arguments minus the account display text and the download period.
      /// </summary>
      private string m_AccountName        = string.Empty;
      private string m_UID                = string.Empty;
      private string m_Date               = string.Empty;
      private string m_From               = string.Empty;
      private string m_To                 = string.Empty;
      private string m_Subject            = string.Empty;
      private string m_User               = string.Empty;
      /// <summary>
      /// Replaced by the constructor's argument, so a null Xml argument is returned as null.
      /// </summary>
      private XmlDocument m_Xml           = new XmlDocument();
      private int m_Size                  = -1;

      /// <summary>
      /// Unlike the other per-message constructors, this one takes User before Size. Because one is
      /// a string and the other an int, using the sibling classes' order fails to compile instead
      /// of swapping values.
      /// </summary>
      public DeleteMailEventArgs(string UID, string AccountName, string Date, string From, string To, string Subject, string User, int Size, XmlDocument Xml)
      {
         m_UID                = UID;
         m_AccountName        = AccountName;
         m_Date               = Date;
         m_From               = From;
         m_To                 = To;
         m_Subject            = Subject;
         // Reference assignment: handlers share the same document object as the code that raised
         // the event.
         m_Xml                = Xml;
         m_Size               = Size;
         m_User               = User;
      }

      public string UID                { get { return m_UID; }              }
      public string AccountName        { get { return m_AccountName; }      }
      public string Date               { get { return m_Date; }             }
      public string To                 { get { return m_To; }               }
      public string From               { get { return m_From; }             }
      public string Subject            { get { return m_Subject; }          }
      public int    Size               { get { return m_Size; }             }
      public string User               { get { return m_User; }             }
      public XmlDocument Xml           { get { return m_Xml; }              }
   }

   /// <summary>
   /// Parameters for the WashedMailEvent
   /// </summary>
   public class WashedMailEventArgs : EventArgs
   {
      /// <summary>
      /// Same field set as DeleteMailEventArgs. Only the constructor differs, taking Size ahead of
      /// User.
      /// </summary>
      private string m_AccountName        = string.Empty;
      private string m_UID                = string.Empty;
      private string m_Date               = string.Empty;
      private string m_From               = string.Empty;
      private string m_To                 = string.Empty;
      private string m_Subject            = string.Empty;
      private string m_User               = string.Empty;
      private XmlDocument m_Xml           = new XmlDocument();
      private int m_Size                  = -1;

      /// <summary>
      /// UID, AccountName, Date, From, To and Subject are consecutive string parameters, so a
      /// misordered call still compiles.
      /// </summary>
      public WashedMailEventArgs(string UID, string AccountName, string Date, string From, string To, string Subject, int Size, string User, XmlDocument Xml)
      {
         m_UID                = UID;
         m_AccountName        = AccountName;
         m_Date               = Date;
         m_From               = From;
         m_To                 = To;
         m_Subject            = Subject;
         // Shares the caller's XmlDocument rather than copying it.
         m_Xml                = Xml;
         m_Size               = Size;
         m_User               = User;
      }

      public string UID                { get { return m_UID; }              }
      public string AccountName        { get { return m_AccountName; }      }
      public string Date               { get { return m_Date; }             }
      public string To                 { get { return m_To; }               }
      public string From               { get { return m_From; }             }
      public string Subject            { get { return m_Subject; }          }
      public int    Size               { get { return m_Size; }             }
      public string User               { get { return m_User; }             }
      public XmlDocument Xml           { get { return m_Xml; }              }
   }

   /// <summary>
   /// Parameters for the RBL_Event
   /// </summary>
   public class RBL_EventArgs : EventArgs
   {
      /// <summary>
      /// Same field set and constructor order as WashedMailEventArgs and RegExEventArgs, so values
      /// can be passed between these classes argument for argument.
      /// </summary>
      private string m_AccountName        = string.Empty;
      private string m_UID                = string.Empty;
      private string m_Date               = string.Empty;
      private string m_From               = string.Empty;
      private string m_To                 = string.Empty;
      private string m_Subject            = string.Empty;
      private string m_User               = string.Empty;
      private XmlDocument m_Xml           = new XmlDocument();
      private int m_Size                  = -1;

      /// <summary>
      /// Size comes before User, matching the wash, first-alert, regex and sent constructors.
      /// </summary>
      public RBL_EventArgs(string UID, string AccountName, string Date, string From, string To, string Subject, int Size, string User,  XmlDocument Xml)
      {
         m_UID                = UID;
         m_AccountName        = AccountName;
         m_Date               = Date;
         m_From               = From;
         m_To                 = To;
         m_Subject            = Subject;
         // As in the other classes, a null document replaces the empty one created by the
         // initializer.
         m_Xml                = Xml;
         m_Size               = Size;
         m_User               = User;
      }

      public string UID                { get { return m_UID; }              }
      public string AccountName        { get { return m_AccountName; }      }
      public string Date               { get { return m_Date; }             }
      public string To                 { get { return m_To; }               }
      public string From               { get { return m_From; }             }
      public string Subject            { get { return m_Subject; }          }
      public int    Size               { get { return m_Size; }             }
      public string User               { get { return m_User; }             }
      public XmlDocument Xml           { get { return m_Xml; }              }
   }

   /// <summary>
   /// Parameters for the FirstAlertEvent
   /// </summary>
   public class FirstAlertEventArgs : EventArgs
   {
      /// <summary>
      /// Identical in shape to RBL_EventArgs; only the class type tells the two events apart.
      /// </summary>
      private string m_AccountName        = string.Empty;
      private string m_UID                = string.Empty;
      private string m_Date               = string.Empty;
      private string m_From               = string.Empty;
      private string m_To                 = string.Empty;
      private string m_Subject            = string.Empty;
      private string m_User               = string.Empty;
      private XmlDocument m_Xml           = new XmlDocument();
      private int m_Size                  = -1;

      /// <summary>
      /// Positional order matches RBL_EventArgs exactly.
      /// </summary>
      public FirstAlertEventArgs(string UID, string AccountName, string Date, string From, string To, string Subject, int Size, string User, XmlDocument Xml)
      {
         m_UID                = UID;
         m_AccountName        = AccountName;
         m_Date               = Date;
         m_From               = From;
         m_To                 = To;
         m_Subject            = Subject;
         m_Xml                = Xml;
         m_Size               = Size;
         m_User               = User;
      }

      public string UID                { get { return m_UID; }              }
      public string AccountName        { get { return m_AccountName; }      }
      public string Date               { get { return m_Date; }             }
      public string To                 { get { return m_To; }               }
      public string From               { get { return m_From; }             }
      public string Subject            { get { return m_Subject; }          }
      public int    Size               { get { return m_Size; }             }
      public string User               { get { return m_User; }             }
      public XmlDocument Xml           { get { return m_Xml; }              }
   }

   /// <summary>
   /// Called when MWP has completed fetching all email in the Drop
   /// </summary>
   public class MWPfetchDoneEventArgs : EventArgs
   {
      /// <summary>
      /// The counts start at -1 but are overwritten by the constructor. Nothing checks that
      /// EmailsFetched stays within EmailsInDrop or MaxToFetch.
      /// </summary>
      private string m_AccountName        = string.Empty;
      private int m_EmailsInDrop          = -1;
      private int m_MaxToFetch            = -1;
      private int m_EmailsFetched         = -1;
      private XmlDocument m_Xml           = new XmlDocument();

      /// <summary>
      /// The three counts are ints taken in the order in-drop, maximum, fetched. For example,
      /// (name, 12, 50, 12) reports 12 in the drop, a limit of 50 and 12 fetched, and a transposed
      /// pair would still compile.
      /// </summary>
      public MWPfetchDoneEventArgs(string AccountName, int EmailsInDrop, int MaxToFetch, int EmailsFetched, XmlDocument Xml)
      {
         m_AccountName        = AccountName;
         m_EmailsInDrop       = EmailsInDrop;
         m_MaxToFetch         = MaxToFetch;
         m_EmailsFetched      = EmailsFetched;
         m_Xml                = Xml;
      }

      public string AccountName        { get { return m_AccountName; }     }
      public int    EmailsInDrop       { get { return m_EmailsInDrop; }    }
      public int    MaxToFetch         { get { return m_MaxToFetch; }      }
      public int    EmailsFetched      { get { return m_EmailsFetched; }   }
      public XmlDocument Xml           { get { return m_Xml; }             }
   }

   /// <summary>
   /// Called when MWP has completed washing all email in the Drop
   /// </summary>
   public class MWPwashDoneEventArgs : EventArgs
   {
      /// <summary>
      /// Same pattern as the fetch-done arguments, with wash counts in place of fetch counts.
      /// </summary>
      private string m_AccountName        = string.Empty;
      private int m_EmailsInDrop          = -1;
      private int m_MaxToWash             = -1;
      private int m_EmailsWashed          = -1;
      private XmlDocument m_Xml           = new XmlDocument();

      /// <summary>
      /// The order is in-drop, maximum, washed; all three are ints, so a swap compiles silently.
      /// </summary>
      public MWPwashDoneEventArgs(string AccountName, int EmailsInDrop, int MaxToWash, int EmailsWashed, XmlDocument Xml)
      {
         m_AccountName        = AccountName;
         m_EmailsInDrop       = EmailsInDrop;
         m_MaxToWash          = MaxToWash;
         m_EmailsWashed       = EmailsWashed;
         m_Xml                = Xml;
      }

      public string AccountName        { get { return m_AccountName; }     }
      public int    EmailsInDrop       { get { return m_EmailsInDrop; }    }
      public int    MaxToWash          { get { return m_MaxToWash; }       }
      public int    EmailsWashed       { get { return m_EmailsWashed; }    }
      public XmlDocument Xml           { get { return m_Xml; }             }
   }

   /// <summary>
   /// Called when MWP has completed Deleting all email in the Drop
   /// </summary>
   public class MWPdeleteDoneEventArgs : EventArgs
   {
      /// <summary>
      /// Same pattern again, with delete counts.
      /// </summary>
      private string m_AccountName        = string.Empty;
      private int m_EmailsInDrop          = -1;
      private int m_MaxToDelete           = -1;
      private int m_EmailsDeleted         = -1;
      private XmlDocument m_Xml           = new XmlDocument();

      /// <summary>
      /// The order is in-drop, maximum, deleted, stored without any check on their relation.
      /// </summary>
      public MWPdeleteDoneEventArgs(string AccountName, int EmailsInDrop, int MaxToDelete, int EmailsDeleted, XmlDocument Xml)
      {
         m_AccountName        = AccountName;
         m_EmailsInDrop       = EmailsInDrop;
         m_MaxToDelete        = MaxToDelete;
         m_EmailsDeleted      = EmailsDeleted;
         m_Xml                = Xml;
      }

      public string AccountName        { get { return m_AccountName; }     }
      public int    EmailsInDrop       { get { return m_EmailsInDrop; }    }
      public int    MaxToDelete        { get { return m_MaxToDelete; }     }
      public int    EmailsDeleted      { get { return m_EmailsDeleted; }   }
      public XmlDocument Xml           { get { return m_Xml; }             }
   }

   /// <summary>
   /// Groups a source label, an account id and message text with an XML document, all stored
   /// exactly as passed.
   /// </summary>
   public class MWPexceptionEventArgs : EventArgs
   {
      private string m_Source             = string.Empty;
      private string m_Message            = string.Empty;
      private string m_AccountID          = string.Empty;
      private XmlDocument m_Xml           = new XmlDocument();

      /// <summary>
      /// Takes AccountID before Message, whereas MWPmessageEventArgs takes Message before
      /// AccountID. Both are strings, so a call written in the other class's order compiles and
      /// swaps the two properties.
      /// </summary>
      public MWPexceptionEventArgs(string Source, string AccountID, string Message, XmlDocument Xml)
      {
         m_Source          = Source;
         m_AccountID       = AccountID;
         m_Message         = Message;
         m_Xml             = Xml;
      }

      public string Source             { get { return m_Source; }          }
      public string Message            { get { return m_Message; }         }
      public string AccountID          { get { return m_AccountID; }       }
      public XmlDocument Xml           { get { return m_Xml; }             }
   }

   public class MWPmessageEventArgs : EventArgs
   {
      private string m_Source          = string.Empty;
      private string m_Message         = string.Empty;
      private string m_AccountID       = string.Empty;
      private XmlDocument m_Xml        = new XmlDocument();

      /// <summary>
      /// Message comes before AccountID here, the reverse of MWPexceptionEventArgs.
      /// </summary>
      public MWPmessageEventArgs(string Source, string Message, string AccountID, XmlDocument Xml)
      {
         m_Source          = Source;
         m_Message         = Message;
         m_AccountID       = AccountID;
         m_Xml             = Xml;
      }

      public string Source             { get { return m_Source; }          }
      public string Message            { get { return m_Message; }         }
      public string AccountID          { get { return m_AccountID; }       }
      public XmlDocument Xml           { get { return m_Xml; }             }
   }

   public class MWPnotifyEventArgs : EventArgs
   {
      /// <summary>
      /// Has no initializer, but the constructor always assigns it, so NotifyID returns the
      /// caller's value.
      /// </summary>
      private eNotifyEventId m_NotifyID;
      private string m_Message         = string.Empty;
      private string m_AccountID       = string.Empty;
      private XmlDocument m_Xml        = new XmlDocument();

      /// <summary>
      /// Only the id is typed; Message and AccountID are both strings and easy to transpose.
      /// </summary>
      public MWPnotifyEventArgs(eNotifyEventId NotifyID, string Message, string AccountID, XmlDocument Xml)
      {
         m_NotifyID       = NotifyID;
         m_Message        = Message;
         m_AccountID      = AccountID;
         m_Xml            = Xml;
      }

      public eNotifyEventId  NotifyID         { get { return m_NotifyID; }         }
      public string Message            { get { return m_Message; }         }
      public string AccountID          { get { return m_AccountID; }       }
      public XmlDocument Xml           { get { return m_Xml; }             }
   }

   /// <summary>
   /// Parameters for the MWPsentMailEvent
   /// </summary>
   public class MWPsentMailEventArgs : EventArgs
   {
      /// <summary>
      /// Unlike the other per-message classes, this one has no Date field.
      /// </summary>
      private string m_AccountName        = string.Empty;
      private string m_UID                = string.Empty;
      private string m_From               = string.Empty;
      private string m_To                 = string.Empty;
      private string m_Subject            = string.Empty;
      private string m_User               = string.Empty;
      private XmlDocument m_Xml           = new XmlDocument();
      private int m_Size                  = -1;

      /// <summary>
      /// The order skips Date: UID, account, From, To, Subject, then Size before User.
      /// </summary>
      public MWPsentMailEventArgs(string UID, string AccountName, string From, string To, string Subject, int Size, string User, XmlDocument Xml)
      {
         m_UID                = UID;
         m_AccountName        = AccountName;
         m_From               = From;
         m_To                 = To;
         m_Subject            = Subject;
         m_Xml                = Xml;
         m_Size               = Size;
         m_User               = User;
      }

      public string UID                { get { return m_UID; }              }
      public string AccountName        { get { return m_AccountName; }      }
      public string To                 { get { return m_To; }               }
      public string From               { get { return m_From; }             }
      public string Subject            { get { return m_Subject; }          }
      public int    Size               { get { return m_Size; }             }
      public string User               { get { return m_User; }             }
      public XmlDocument Xml           { get { return m_Xml; }              }
   }

   /// <summary>
   /// Called when MWP has completed sending email
   /// </summary>
   public class MWPsendDoneEventArgs : EventArgs
   {
      /// <summary>
      /// Unlike the other completion classes, it carries no in-drop count, only the limit and the
      /// number sent.
      /// </summary>
      private string m_AccountName        = string.Empty;
      private int m_MaxToSend             = -1;
      private int m_EmailsSent            = -1;
      private XmlDocument m_Xml           = new XmlDocument();

      /// <summary>
      /// Both counts are ints in the order maximum, then sent.
      /// </summary>
      public MWPsendDoneEventArgs(string AccountName, int MaxToSend, int EmailsSent, XmlDocument Xml)
      {
         m_AccountName        = AccountName;
         m_MaxToSend          = MaxToSend;
         m_EmailsSent         = EmailsSent;
         m_Xml                = Xml;
      }

      public string AccountName        { get { return m_AccountName; }     }
      public int    MaxToSend          { get { return m_MaxToSend; }       }
      public int    EmailsSent         { get { return m_EmailsSent; }      }
      public XmlDocument Xml           { get { return m_Xml; }             }
   }


   /// <summary>
   /// Same fields and constructor order as RBL_EventArgs and FirstAlertEventArgs.
   /// </summary>
   public class RegExEventArgs : EventArgs
   {
      private string m_AccountName        = string.Empty;
      private string m_UID                = string.Empty;
      private string m_Date               = string.Empty;
      private string m_From               = string.Empty;
      private string m_To                 = string.Empty;
      private string m_Subject            = string.Empty;
      private string m_User               = string.Empty;
      private XmlDocument m_Xml           = new XmlDocument();
      private int m_Size                  = -1;

      /// <summary>
      /// Positional order is identical to RBL_EventArgs, including Size before User.
      /// </summary>
      public RegExEventArgs(string UID, string AccountName, string Date, string From, string To, string Subject, int Size, string User,  XmlDocument Xml)
      {
         m_UID                = UID;
         m_AccountName        = AccountName;
         m_Date               = Date;
         m_From               = From;
         m_To                 = To;
         m_Subject            = Subject;
         m_Xml                = Xml;
         m_Size               = Size;
         m_User               = User;
      }

      public string UID                { get { return m_UID; }              }
      public string AccountName        { get { return m_AccountName; }      }
      public string Date               { get { return m_Date; }             }
      public string To                 { get { return m_To; }               }
      public string From               { get { return m_From; }             }
      public string Subject            { get { return m_Subject; }          }
      public int    Size               { get { return m_Size; }             }
      public string User               { get { return m_User; }             }
      public XmlDocument Xml           { get { return m_Xml; }              }
   }
}
