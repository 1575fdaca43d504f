/*
 * Turns a numeric error code from the payment module into a message and raises it as a
 * CommunicationException that keeps the code. The switch covers groups of large negative codes
 * from the JNI library, licensing and SDK layers, small positive codes from card and EMV
 * processing, hardware, keys and the printer, and codes from 256 upward for communication faults.
 * Codes with no case keep a Slovak default message saying the SFS error is unknown. The method
 * never returns normally, so callers use it as the last step of a failed payment call.
 */
using System;
using System.Reflection;
using Tools;
using Galviren.Devices.Aegas.Properties;
using Sarah;

namespace Galviren.Devices.Aegas
{
  public partial class Aegas
  {
    /// <summary>
    /// Every code that reaches here is thrown, including codes whose text reports approval or
    /// success, so the caller must decide beforehand which codes count as failures.
    /// </summary>
    internal void ThrowPayEx(int code)
    {
      // Kept for any code without a case below, such as 51, 52 or 54; these get this text, and
      // their code is still attached to the exception.
      var msg = "Neznáma chyba SFS.";

      //http://help.pax.us/s900/Content/Topics/Appendix/Appendix_2.htm
      switch (code)
      {
        // Codes are matched as exact values, and because every label is unique, the order of the
        // cases has no effect on which message is chosen.
        case -536805375: msg = "Invalid parameter in JNI library."; break;
        case -536805369: msg = "Out of memory in JNI library."; break;
        case -536805358: msg = "Bad data in JNI library."; break;
        case -536805357: msg = "Data exceed limit in JNI library."; break;
        case -536805356: msg = "Screen is Off."; break;

        // Licensing, upgrade and security-chip faults share one run of negative codes, from
        // -536739839 through -536739821.
        case -536739839: msg = "Failed to activate license."; break;
        case -536739838: msg = "License file not found."; break;
        case -536739837: msg = "License file is expired."; break;
        case -536739836: msg = "No permission."; break;
        case -536739835: msg = "Execution sequence error"; break;
        case -536739834: msg = "The key group name does not exist.Set the key group name"; break;
        case -536739833: msg = "The waiting time set by the interface exceeds the timeout period of the EMV thread."; break;
        case -536739832: msg = "Device type does not match."; break;
        case -536739831: msg = "The customer type does not match."; break;
        case -536739830: msg = "The version is lower."; break;
        case -536739829: msg = "The callback is called abnormally."; break;
        case -536739828: msg = "Waiting for the response of the security chip to time out."; break;
        case -536739827: msg = "The handshake fails again."; break;
        case -536739826: msg = "The version number before and after the upgrade is inconsistent."; break;
        case -536739825: msg = "The analysis execution is abnormal."; break;
        case -536739824: msg = "The gpio status is abnormal."; break;
        case -536739823: msg = "Upgrade data or length error."; break;
        case -536739822: msg = "No secure firmware installed."; break;

        case -536739821: msg = "The same version number is not allowed to upgrade."; break;

        // These three codes concern the connection to the SDK service rather than the card.
        case -536674303: msg = "Service not connected"; break;
        case -536674302: msg = "SDK Remote Exception"; break;
        case -536674301: msg = "Invalid parameter in SDK."; break;

        // Positive codes from 1 upward mostly describe card, EMV kernel and terminal outcomes; the
        // general ones come first.
        case 1: msg = "Invalid parameter."; break;
        case 2: msg = "The object doesn't exist."; break;
        case 3: msg = "The object already exists."; break;
        case 4: msg = "Unknown error."; break;
        case 5: msg = "System internal error."; break;
        case 6: msg = "Function not implemented."; break;
        case 7: msg = "Out of space."; break;
        case 8: msg = "The application has expired."; break;
        // This negative code sits among the positive ones and is the only case with a Slovak
        // message, saying the payment module did not answer in time.
        case -75000: msg = "Platobný modul neodpovedal v stanovenom čase"; break;
        // Code 9 reports that more data is available rather than a failure, yet it is raised like
        // the others.
        case 9: msg = "There is also data available."; break;
        case 10: msg = "The current transaction cannot be performed try to use IC interface."; break;
        case 11: msg = "This step is not included in the current kernel and can be treated as ERR_SUCCESS."; break;
        case 12: msg = "The current transaction cannot be performed try to use MAG interface."; break;
        case 13: msg = "No cardholder verification was performed."; break;
        case 14: msg = "The transaction cannot take place for this Combination(Amex)."; break;
        case 15: msg = "Cannot go online."; break;
        case 16: msg = "CDA failed."; break;
        case 17: msg = "No more data items."; break;
        case 18: msg = "An error in the data."; break;
        case 19: msg = "The data exceeds the limit."; break;
        // Code 20 reports a cancellation by the user. It is raised like any hardware fault, so
        // callers that want to handle cancellation differently must check ErrorCode on the caught
        // exception.
        case 20: msg = "Operation cancelled by user."; break;
        case 21: msg = "Function not supported."; break;
        case 22: msg = "No supported applications found in the card."; break;
        case 23: msg = "The current transaction cannot be performed try to use another interface."; break;
        case 24: msg = "The applications in the terminal does not match the applications in the card."; break;
        case 25: msg = "Invalid FCI data format(Select App)."; break;
        case 26: msg = "For contactless transaction the candidate list is empty."; break;
        case 27: msg = "TLV repeated."; break;
        case 28: msg = "Need to use contact card magnetic stripe card or another contactless card."; break;
        case 29: msg = "The length of a card data element is invalid."; break;
        case 30: msg = "Script syntax error."; break;
        case 31: msg = "The script executed is more than 128 bytes."; break;
        case 32: msg = "A mandatory card data element is missing."; break;
        case 33: msg = "Invalid card data."; break;
        case 34: msg = "A mandatory terminal data element is missing."; break;
        case 35: msg = "Invalid terminal data element (exist but incorrect)."; break;
        case 36: msg = "Card data element is ignored(not defined by the standard)."; break;
        case 37: msg = "CID is not consistent in the card response data."; break;
        case 38: msg = "Invalid card response data."; break;
        case 39: msg = "The card is locked."; break;
        case 40: msg = "The application usage condition is not satisfied."; break;
        case 41: msg = "The CA public key does not exist."; break;
        case 42: msg = "The certificate has been revoked"; break;
        case 43: msg = "The application parameters are not downloaded"; break;
        case 44: msg = "DDA failed transaction will be terminated."; break;
        //missing number 46
        case 45: msg = "For contactless card transaction type not supported."; break;
        case 47: msg = "Application not yet in effect."; break;
        case 48: msg = "Uncompleted transaction."; break;
        case 49: msg = "The transaction was rejected due to AUC restrictions."; break;
        case 50: msg = "The cardholder need to enter an online PIN."; break;
        case 53: msg = "Request for Online Processing"; break;
        case 55: msg = "A IC card was detected during the processing of an contactless transaction."; break;
        // Codes 56, 66 and 69 describe approved transactions; if they reach this method they are
        // still thrown.
        case 56: msg = "Transaction approved."; break;
        case 57: msg = "The transaction has been declined."; break;
        case 58: msg = "Processing error."; break;
        case 59: msg = "Service is not allowed need to terminate the transaction."; break;
        case 60: msg = "Cannot perform the advice."; break;
        case 61: msg = "The card request for ARQC but CDA failed."; break;
        case 62: msg = "The kernel has determined that the transaction must be sent online and that the card can be re-presented."; break;
        case 63: msg = "The kernel has determined that the transaction must be sent online while the card remains in the field."; break;
        case 64: msg = "The last transaction record needs to be displayed only for qUICS."; break;
        case 65: msg = "The next transaction record needs to be displayed only for qUICS."; break;
        case 66: msg = "Online transaction approval."; break;
        case 67: msg = "Online transaction declined."; break;
        case 68: msg = "GPO returned '6985' and need to reselect the next application in the candidate list."; break;
        case 69: msg = "Offline transaction approval."; break;
        case 70: msg = "Offline transaction declined."; break;
        case 71: msg = "The online card issuing bank approved the transaction but the card declined."; break;
        case 72: msg = "Error occurred when generating random number."; break;
        // The message for code 73 is joined from two string literals into one line of text.
        case 73: msg = "When CID in Generate AC response Data is AAC and Transaction Type is not any one of cash withdrawal, "
                       + "cash disbursement purchase or purchase with cashback (PayPass)"; break;
        case 74: msg = "For J/Speedy the Refund transaction was declined."; break;
        //missing number 75
        case 76: msg = "See Phone."; break;
        case 77: msg = "Something wrong but the card can be re-presented."; break;
        case 78: msg = "The kernel has determined that the selected combination is unsuitable and the next combination (if any) should be tried."; break;
        case 79: msg = "The current transaction has ended and wait the user to start a new transaction again."; break;
        // Codes 80 to 91 cover card removal, reader, display, keyboard and flash hardware faults.
        case 80: msg = "The card has been removed."; break;
        case 81: msg = "The IC card not respond to reset."; break;
        case 82: msg = "The ATR cannot be recognized."; break;
        case 83: msg = "Keyboard error."; break;
        case 84: msg = "A hardware error associated with the display."; break;
        case 85: msg = "A hardware error associated with the IC reader."; break;
        case 86: msg = "A hardware error associated with the RF reader."; break;
        case 87: msg = "Error occurred during writing flash."; break;
        case 88: msg = "A hardware error associated with the Mag reader."; break;
        case 89: msg = "Operation time out."; break;
        case 90: msg = "Hardware error."; break;
        case 91: msg = "RF collision (multiple CARDS with different protocols in the field)."; break;                              
        // Codes 92 to 94 concern PIN entry and verification.
        case 92: msg = "PIN verification bypassed."; break;
        case 93: msg = "PIN length Error."; break;
        case 94: msg = "PIN verification is too frequent hardware has refused to service."; break;
        //missing number 95
        case 96: msg = "Communication time out."; break;
        case 97: msg = "Communication check error."; break;
        case 98: msg = "Communication protocol error."; break;
        case 99: msg = "Padding error."; break;
        //missing number 100
        case 101: msg = "Transactions are too frequent and operations are rejected."; break;
        case 102: msg = "Dual -control password verification failed."; break;
        case 103: msg = "Bluetooth PIN error."; break;
        case 104: msg = "The Bluetooth is disconnected."; break;
        case 105: msg = "Cert not found."; break;
        case 106: msg = "Cert not valid."; break;
        case 107: msg = "Authentication failed."; break;
        case 108: msg = "Incorrect order of instruction."; break;
        case 109: msg = "Sensitive services execute too frequently and request is denied."; break;
        case 110: msg = "The key value is all 0."; break;
        case 111: msg = "Duplicate key values."; break;
        case 112: msg = "Can't find the protective key."; break;
        case 113: msg = "The specified key doesn't exist."; break;
        case 114: msg = "Verification failed."; break;
        // Codes 115 and 116 come from the printer rather than from the card path.
        case 115: msg = "The printer is out of paper."; break;
        case 116: msg = "The printer temperature is too high."; break;
        case 117: msg = "The root key doesn't exist."; break;
        case 118: msg = "Module needs to be reopened"; break;
        case 119: msg = "Security mechanism is locked"; break;
        // 263 is listed before 261; the order of cases does not matter.
        case 263: msg = "Device is busy."; break;
        case 261: msg = "Temporary error application exception exit"; break;
        
        // Codes 256 to 259 report malformed communication, and 260 reports a low battery.
        case 256: msg = "Bad instruction class in communication."; break;
        case 257: msg = "Bad instruction code in communication."; break;
        case 258: msg = "Bad data length in communication."; break;
        case 259: msg = "Bad parameter in communication."; break;
        case 260: msg = "Low battery."; break;
        //missing number 262
      }
      // The exception is created as a CommunicationException, and its ErrorCode is set through the
      // MessageException view, so handlers can read the original number next to the message.
      var err = new CommunicationException(msg);
      ((MessageException)err).ErrorCode = code;
      // Thrown for every code, known or not.
      throw err;
    }
  }
}
