/*
 * Builds plain-text application and device reports and sends log text with them either through the
 * web API or by email. SendLogFileToWeb reads a whole file and passes its text to SendLogsToWeb.
 * Both send paths fill a default subject and body from the app name, version and build, then
 * append the app report and the device report after the logs.
 */
using System.Diagnostics;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Wrap.Models;

namespace Wrap.Helpers
{
	public class SendLogsTools
	{
		public static string GetAppInfo()
		{
			// The store line joins the protocol and subdomain directly and puts a dot before the
			// domain.
			string str = string.Concat(new string[]
			{
				"Application:",
				AppInfo.Name,
				", ",
				AppInfo.VersionString,
				".",
				AppInfo.BuildString,
				"\r\nStore: ",
				Wrap.Settings.WebCoreProtocol,
				Wrap.Settings.Subdomain,
				".",
				Wrap.Settings.WebCoreDomain,
				"\r\nAppVersion: " + typeof(SendLogsTools).Assembly!.GetName().Version.ToString()
			});
			// A null Sarah assembly version leaves the SarahVersion line without a value, and the
			// report ends with a blank line that separates it from the device block.
			Version version = typeof(Sarah.GlobalSarah).Assembly!.GetName().Version;
			return string.Concat(new string[]
			{
				str,
				"\r\nSarahVersion: " + ((version != null) ? version.ToString() : null),
				"\r\n\r\n"
			});
		}

		/// <summary>
		/// Screen size is written height first, then width, followed by the orientation.
		/// </summary>
		public static string GetDeviceInfo()
		{
			return string.Concat(new string[]
			{
				"Device: ",
				DeviceInfoTool.GetDeviceName(false),
				"\r\nDevice info: ",
				DeviceInfo.Manufacturer,
				", ",
				DeviceInfo.Model,
				"\r\nVersion: ",
				DeviceInfo.VersionString,
				" ",
				DeviceInfo.DeviceType.ToString(),
				"\r\nScreen: ",
				DeviceDisplay.MainDisplayInfo.Height.ToString(),
				"x",
				DeviceDisplay.MainDisplayInfo.Width.ToString(),
				" | ",
				DeviceDisplay.MainDisplayInfo.Orientation.ToString(),
				"\r\nSerial number: ",
				DeviceInfoTool.GetDeviceSerialNo(),
				"\r\n\r\n"
			});
		}

		public static async Task<TaskResultModel<bool>> SendLogFileToWeb(FileListItem file, string? body = null, TraceEventType traceEventType = TraceEventType.Warning)
		{
			// The whole file is read into memory, a read failure throws to the caller, and the
			// subject carries only the file name.
			string fileText = File.ReadAllText(file.FullName!);
			string subject = string.Format("Android Logs: {0}", file.Name);
			string text = fileText;
			TaskResultModel<bool> taskResultModel = await SendLogsToWeb(text, subject, body, traceEventType);
			return taskResultModel;
		}

		public static async Task<TaskResultModel<bool>> SendLogsToWeb(string? logs, string? subject = null, string? body = null, TraceEventType traceEventType = TraceEventType.Warning)
		{
			// A null or empty subject or body gets the default, so passing "" has the same effect
			// as omitting it.
			if (string.IsNullOrEmpty(subject))
			{
				subject = string.Format("Android Logs: {0}", AppInfo.Name + ", " + AppInfo.VersionString + "." + AppInfo.BuildString);
			}
			if (string.IsNullOrEmpty(body))
			{
				body = string.Format("Logs {0}:\r\n", AppInfo.Name + ", " + AppInfo.VersionString + "." + AppInfo.BuildString);
			}
			string appInfo = "\r\n" + SendLogsTools.GetAppInfo();
			string deviceInfo = SendLogsTools.GetDeviceInfo();
			return await App.ApiService.LogToWebAsync(subject, body + logs + appInfo + deviceInfo, traceEventType, null);
		}

		public static async Task<TaskResultModel<bool>> SendLogsToEmail(string? logs, string? subject = null, string? body = null, string? email = null, TraceEventType traceEventType = TraceEventType.Warning)
		{
			// The result starts as false and takes the email helper's outcome; ret and
			// taskResultModel are the same object.
			TaskResultModel<bool> ret = new TaskResultModel<bool>
			{
				Response = false
			};
			if (string.IsNullOrEmpty(subject))
			{
				subject = string.Format("Android Logs: {0}", AppInfo.Name + ", " + AppInfo.VersionString + "." + AppInfo.BuildString);
			}
			if (string.IsNullOrEmpty(body))
			{
				body = string.Format("Logs {0}:\r\n", AppInfo.Name + ", " + AppInfo.VersionString + "." + AppInfo.BuildString);
			}
			string appInfo = "\r\n" + SendLogsTools.GetAppInfo();
			string deviceInfo = SendLogsTools.GetDeviceInfo();
			TaskResultModel<bool> taskResultModel = ret;
			// A null email falls back to the support address, so the message always has exactly
			// one recipient.
			bool flag = await Email.SendEmail(subject, body + logs + appInfo + deviceInfo, new List<string>
			{
				email ?? Wrap.Settings.SupportEmail
			});
			taskResultModel.Response = flag;
			return ret;
		}
	}
}
