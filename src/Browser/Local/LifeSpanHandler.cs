/*
 * Handles CEF browser lifetime callbacks. Creation, close requests and pre-close notices are
 * passed to the owning WebBrowserBase, and every popup request is cancelled and turned into a
 * reader window. OpenReaderTask carries the popup's frame name, URL and optional geometry to the
 * CEF UI thread, where it opens or raises that window.
 */
using System.Windows.Forms;
using Xilium.CefGlue;

namespace GaldaVex.Browser.Local
{
	/// <summary>
	/// 管理浏览器的开启和关闭
	/// </summary>
	internal sealed class LifeSpanHandler : CefLifeSpanHandler
	{
		private WebBrowserBase _browser;

		public LifeSpanHandler(WebBrowserBase browser)
		{
			_browser = browser;
		}

		protected override void OnAfterCreated(CefBrowser browser)
		{
			_browser.OnAfterCreated(browser);
		}

		protected override void OnBeforeClose(CefBrowser browser)
		{
			_browser.OnBeforeClose(browser);
		}

		/// <summary>
		/// Returning true stops CEF from creating its own popup window, and the reader form opened
		/// by the posted task takes its place.
		/// </summary>
		protected override bool OnBeforePopup(CefBrowser browser, CefFrame frame, string targetUrl, string targetFrameName, CefPopupFeatures popupFeatures, CefWindowInfo windowInfo, ref CefClient client, CefBrowserSettings settings, ref bool noJavascriptAccess)
		{
			OpenReaderTask task = new OpenReaderTask(targetFrameName, targetUrl);
			task.Width = popupFeatures.Width;
			task.Height = popupFeatures.Height;
			task.X = popupFeatures.X;
			task.Y = popupFeatures.Y;
			CefRuntime.PostTask(CefThreadId.UI, task);
			return true;
		}

		protected override bool DoClose(CefBrowser browser)
		{
			_browser.DoClose(browser);
			// Returning false lets CEF go on with its default close after the owner has been told.
			return false;
		}
	}

	/// <summary>
	/// 打开阅读窗口的回调
	/// </summary>
	class OpenReaderTask : CefTask
	{
		private string targetFrameName;
		private string targetUrl;

		/// <summary>
		/// Null when the popup request gave no value, in which case the form keeps its own size or
		/// position.
		/// </summary>
		public int? Width;
		public int? Height;
		public int? X;
		public int? Y;

		public OpenReaderTask(string targetFrameName, string targetUrl)
		{
			this.targetFrameName = targetFrameName;
			this.targetUrl = targetUrl;
		}

		protected override void Execute()
		{
			ReaderForm form = ReaderForm.Create(targetFrameName, targetUrl);
			if (form.Visible)
			{
				// The inner assignment evaluates to true, so the form is raised above the others
				// and TopMost then ends as false.
				form.TopMost = !(form.TopMost = true);   // force the form to bring into front
				return;
			}

			form.Text = "阅读";
			form.Show();
			if (Width.HasValue)
				form.Width = Width.Value;
			if (Height.HasValue)
				form.Height = Height.Value;
			if (X.HasValue)
				form.Left = X.Value;
			if (Y.HasValue)
				form.Top = Y.Value;
		}
	}
}
