/*
 * Lazily creates one shared ResourceManager over this assembly's resources, which Upload uses for
 * its localized error messages.
 */
using System.Reflection;
using System.Resources;

public class Resources3yd
{
    private static ResourceManager rm;

    public static ResourceManager RM
    {
        get
        {
            if (rm == null)
                rm = new ResourceManager("_3D_Printing_App.Resources", Assembly.GetExecutingAssembly());
            return rm;
        }
    }
}
