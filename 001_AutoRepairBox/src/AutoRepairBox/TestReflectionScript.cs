/*
 * Writes to a text file in the working directory the signatures of the public LockRequestLocal
 * methods on LockManager, or a not-found or exception message instead.
 */
using System;
using System.IO;
using System.Reflection;

public class TestReflection
{
    public static void Run()
    {
        try
        {
            Type t = Type.GetType("LockManager, Assembly-CSharp");
            if (t == null) {
               File.WriteAllText("refl_out.txt", "LockManager type not found");
               return;
            }
            var methods = t.GetMethods();
            string text = "";
            foreach (var m in methods)
            {
                // Each matching overload adds one line; if none match, the file is written empty.
                if (m.Name == "LockRequestLocal")
                {
                    text += m.ToString() + "\n";
                }
            }
            File.WriteAllText("refl_out.txt", text);
        }
        catch (Exception e)
        {
            File.WriteAllText("refl_out.txt", "Exception: " + e.Message);
        }
    }
}
