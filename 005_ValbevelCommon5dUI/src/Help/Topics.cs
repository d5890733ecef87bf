/*
 * Named integer help topic ids, grouped by plugin prefix. A value is found by its field name, not
 * by its position, and two names share one id.
 */
namespace Valbevel.Common5d.UI.Help
{
   /// <summary>
   /// The fields are static but neither readonly nor const, so they are read at run time and can be
   /// reassigned.
   /// </summary>
   public static class Topics
   {
      public static int Hlp_PlaginRevit = 246;
		public static int Hlp_PlaginRevit_CopyNorms = 250;
		public static int Hlp_PlaginRevit_ExportNorms = 260;
		public static int Hlp_PlaginRevit_Filter = 251;
		public static int Hlp_PlaginRevit_PanelNorms = 257;
		public static int Hlp_PlaginRevit_PanelWarning = 259;
		public static int Hlp_PlaginRevit_SetNorms = 249;
		public static int Hlp_PlaginRevit_Settings = 252;
      public static int Hlp_PlaginRevit_Autoset = 270;
      public static int Hlp_PlaginRevit_DeleteNorms = 271;
      public static int Hlp_Plugin_nanoCAD = 292;
		public static int Hlp_PluginNanoCAD_Norms = 294;
		public static int Hlp_PluginNanoCAD_Pok = 297;
		public static int Hlp_PluginNanoCAD_Selection = 295;
		public static int Hlp_PluginNanoCAD_Service = 298;
		public static int Hlp_PluginNanoCAD_Specif = 296;
      public static int Hlp_PluginRenga = 302;
      public static int Hlp_PluginRenga_Norms = 304;
      /// <summary>
      /// This has the same id as Hlp_PlaginRevit_PanelNorms, 257, so both names lead to one topic.
      /// </summary>
      public static int Hlp_PluginRenga_PanelNorms = 257;
      public static int Hlp_PluginRenga_Selection = 305;
      public static int Hlp_PluginRenga_Costs = 307;
      public static int Hlp_PluginRenga_Service = 308;
      public static int Hlp_PluginCADLib = 310;
      public static int Hlp_CADLib_Norms = 312;
      public static int Hlp_PluginCADLib_Selection = 313;
   	public static int Hlp_PluginCADLib_Pok = 314;
   	public static int Hlp_PluginCADLib_Service = 315;
      public static int Hlp_PluginCADLib_View = 316;
   }
}
