// Plain stand-in for the maker's site-assembling engine, which builds a site's pages from its
// customer's database and templates. Only what QA_Assembling_COM calls is here: each controller's
// Assemble() writes one line to standard output naming the controller and the arguments it was
// made with, and does nothing more.
using System;

namespace QA_Assembling
{
	public enum AssembleMode
	{
		Notification,
		PreviewShowAll,
		PreviewSupressFilter,
		Live,
		ForEntireCss
	}

	public enum AssembleLocation
	{
		Live,
		Staging
	}

	public abstract class AssembleController
	{
		private readonly object[] m_aArguments;

		protected AssembleController(params object[] aArguments)
		{
			m_aArguments = aArguments;
		}

		public void Assemble()
		{
			Console.WriteLine("{0}({1})", GetType().Name, string.Join(", ", m_aArguments));
		}
	}

	public class AssemblePageController : AssembleController
	{
		public AssemblePageController(int pageId, string customerCode, bool firstInBatch) : base(pageId, customerCode, firstInBatch) { }
	}

	public class AssembleSelectedObjectsController : AssembleController
	{
		public AssembleSelectedObjectsController(string selectedObjects, string customerCode) : base(selectedObjects, customerCode) { }
	}

	public class AssembleFormatController : AssembleController
	{
		public AssembleFormatController(int formatId, AssembleMode mode, string connectionParameter, bool isCustomerCode) : base(formatId, mode, connectionParameter, isCustomerCode) { }

		public AssembleFormatController(int formatId, AssembleMode mode, string connectionParameter, bool isCustomerCode, AssembleLocation location) : base(formatId, mode, connectionParameter, isCustomerCode, location) { }

		public AssembleFormatController(int formatId, AssembleMode mode, string customerCode) : base(formatId, mode, customerCode) { }
	}

	public class AssemblePageObjectsController : AssembleController
	{
		public AssemblePageObjectsController(int pageId, string customerCode) : base(pageId, customerCode) { }
	}

	public class AssembleTemplateObjectsController : AssembleController
	{
		public AssembleTemplateObjectsController(int templateId, string customerCode) : base(templateId, customerCode) { }
	}

	public class AssembleContentsController : AssembleController
	{
		public AssembleContentsController(int siteId, string sqlMetalPath, string customerCode) : base(siteId, sqlMetalPath, customerCode) { }
	}
}
