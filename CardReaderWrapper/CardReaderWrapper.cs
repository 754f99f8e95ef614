/*
 * Reads a card through a helper class that is loaded by reflection from two assemblies, and prints
 * the outcome as KEY=value lines. ReadCard gets the helper's static Instance, calls its ReadCard,
 * and unpacks Code, Result and Msg from the returned object, which Main then prints.
 */
using System;
using System.IO;
using System.Reflection;

internal class CardReaderWrapper
{
    private static string dlPath = @"C:\Program Files (x86)\CYNEVIA.DeviceLink";

    // Load types from a directory at runtime
    static int ReadCard(out string cardId, out int code, out string msg)
    {
        // These defaults keep every out value set even when loading or invoking throws.
        cardId = null;
        code = -1;
        msg = null;
        try
        {
            Assembly asmEldetia = Assembly.LoadFrom(Path.Combine(dlPath, @"CYNEVIA.DeviceLink.PrineTo.dll"));
            Assembly asmDl = Assembly.LoadFrom(Path.Combine(dlPath, @"CYNEVIA.DeviceLink.Common.dll"));

            Type eldetiaType = asmEldetia.GetType("CYNEVIA.DeviceLink.PrineTo.ELDETIACardHelper");
            Type resultType = asmDl.GetType("CYNEVIA.DeviceLink.Common.ResultData");

            object instance = eldetiaType.InvokeMember("Instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.GetProperty, null, null, null);
            object result = eldetiaType.InvokeMember("ReadCard", BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, instance, null);

            // This unboxing cast throws if Code is not an int, which lands in the catch.
            code = (int)resultType.InvokeMember("Code", BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty, null, result, null);
            object resultObj = resultType.InvokeMember("Result", BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty, null, result, null);
            msg = (string)resultType.InvokeMember("Msg", BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty, null, result, null);
            cardId = resultObj != null ? resultObj.ToString() : null;
            // A return of 0 means only that the reflection chain completed; the device status is
            // in code.
            return 0;
        }
        catch (Exception ex)
        {
            // On failure, code stays -1.
            msg = ex.Message;
            return -1;
        }
    }

    static void Main(string[] args)
    {
        string cid; int code; string msg;
        int rc = ReadCard(out cid, out code, out msg);
        Console.WriteLine(String.Format("CODE={0}", code));
        Console.WriteLine(String.Format("CARD_ID={0}", cid ?? ""));
        Console.WriteLine(String.Format("MSG={0}", msg));
        // RET is the wrapper's own status, separate from CODE.
        Console.WriteLine(String.Format("RET={0}", rc));
    }
}
