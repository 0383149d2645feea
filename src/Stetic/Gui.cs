/*
 * Small GTK helpers: a one-time initialization flag, icon loading that falls back from the
 * widget's style to the default theme to a drawn placeholder, and an action-group lookup that
 * returns null for any type or name.
 */
using System;

namespace Stetic {
	internal class Gui {
		static bool initialized;
		
		internal static void Initialize(Gtk.Widget iconRenderer)
		{
			if (!initialized) {
				initialized = true;
			}
		}
	}

	internal class IconLoader
	{
		public static Gdk.Pixbuf LoadIcon (Gtk.Widget widget, string name, Gtk.IconSize size)
		{
			Gdk.Pixbuf res = widget.RenderIcon (name, size, null);
			
			if (res != null)
				return res;

			// RenderIcon() doesn't fallback to default theme, do it by hand here.
			int iconWidth, iconHeight;
			Gtk.Icon.SizeLookup (size, out iconWidth, out iconHeight);

			try {
				return Gtk.IconTheme.Default.LoadIcon (name, iconWidth, 0);
			} catch (Exception) {	
				// A failed theme lookup retries once with gtk-missing-image; the name check ends
				// the recursion, and a second failure leads to the drawing below.
				if (name != "gtk-missing-image")
					return LoadIcon (widget, "gtk-missing-image", size);
				
				// GTK+ loads the icon from disk on first start, so it should always be available.
				// Use a fallback in case it isn't.
				Gdk.Pixmap pixmap = new Gdk.Pixmap (Gdk.Screen.Default.RootWindow, iconWidth, iconWidth);
				Gdk.GC gc = new Gdk.GC (pixmap);
				
				// White iconWidth square, black one-pixel border and a red 3-pixel X inset a
				// quarter, e.g. 4,4 to 11,11 at width 16.
				gc.RgbFgColor = new Gdk.Color (0xff, 0xff, 0xff);
				pixmap.DrawRectangle (gc, true, 0, 0, iconWidth, iconWidth);
				gc.RgbFgColor = new Gdk.Color (0x00, 0x00, 0x00);
				pixmap.DrawRectangle (gc, false, 0, 0, iconWidth - 1, iconWidth - 1);
				gc.SetLineAttributes (3, Gdk.LineStyle.Solid, Gdk.CapStyle.Round, Gdk.JoinStyle.Round);
				gc.RgbFgColor = new Gdk.Color (255, 0, 0);
				pixmap.DrawLine (gc, iconWidth / 4, iconWidth / 4, iconWidth - 1 - iconWidth / 4, iconWidth - 1 - iconWidth / 4);
				pixmap.DrawLine (gc, iconWidth - 1 - iconWidth / 4, iconWidth / 4, iconWidth / 4, iconWidth - 1 - iconWidth / 4);
				
				return Gdk.Pixbuf.FromDrawable (pixmap, pixmap.Colormap, 0, 0, 0, 0, iconWidth, iconWidth);
			}
		}
	}

	
	internal class ActionGroups
	{
		public static Gtk.ActionGroup GetActionGroup (System.Type type)
		{
			return GetActionGroup (type.FullName);
		}
		
		public static Gtk.ActionGroup GetActionGroup (string name)
		{
			return null;
		}
	}
	
}
