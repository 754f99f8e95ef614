/*
 * Reads a card ID through a device SDK that is loaded by reflection, and reports the result to the
 * caller on standard output. Init loads the SDK assemblies and resolves their types, and it must
 * run before any JSIS2_ wrapper, because each wrapper calls a static method on the resolved SDK
 * type. Main opens the first serial port that initializes, then polls that port for a card ID for
 * about 15 seconds. The result is written as three lines, CODE, CARD_ID and MSG, while diagnostics
 * go to standard error so that standard output stays parseable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.IO;

internal class CardSilentV2
{
    /// <summary>
    /// Folder that holds the SDK assemblies, which are loaded by file path rather than by
    /// reference.
    /// </summary>
    static string _dlPath = @"C:\Program Files (x86)\CYNEVIA.DeviceLink";
    /// <summary>
    /// These stay null until Init runs, so calling any wrapper before Init fails on a null
    /// reference.
    /// </summary>
    static Type _sdkType, _helperType, _resultType;
    static object _helper;

    static void Log(string s) { Console.Error.WriteLine("[CARD_SILENT] " + s); }

    static void Init()
    {
        Assembly sdk = Assembly.LoadFrom(Path.Combine(_dlPath, "CYNEVIA.DeviceLink.PrineTo.dll"));
        Assembly comm = Assembly.LoadFrom(Path.Combine(_dlPath, "CYNEVIA.DeviceLink.Common.dll"));
        _sdkType = sdk.GetType("CYNEVIA.DeviceLink.PrineTo.ELDETIACardSDK");
        _helperType = sdk.GetType("CYNEVIA.DeviceLink.PrineTo.ELDETIACardHelper");
        _resultType = comm.GetType("CYNEVIA.DeviceLink.Common.ResultData");
        _helper = _helperType.InvokeMember("Instance",
            BindingFlags.Static | BindingFlags.Public | BindingFlags.GetProperty,
            null, null, null);
    }

    static int JSIS2_Init(byte com)
    {
        return (int)_sdkType.InvokeMember("JSIS2_Init",
            BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod,
            null, null, new object[] { com });
    }

    static int JSIS2_GetIDNO(byte com)
    {
        return (int)_sdkType.InvokeMember("JSIS2_GetIDNO",
            BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod,
            null, null, new object[] { com });
    }

    /// <summary>
    /// Status of the most recent SDK call, read separately from the call's own return code.
    /// </summary>
    static int JSIS2_GetReturnResult()
    {
        return (int)_sdkType.InvokeMember("JSIS2_GetReturnResult",
            BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod,
            null, null, null);
    }

    static string JSIS2_GetReturnValue()
    {
        return (string)_sdkType.InvokeMember("JSIS2_GetReturnValue",
            BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod,
            null, null, null);
    }

    static void JSIS2_Release(byte com)
    {
        _sdkType.InvokeMember("JSIS2_Release",
            BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod,
            null, null, new object[] { com });
    }

    /// <summary>
    /// Any failure yields an empty array, which makes Main fall back to its default ports.
    /// </summary>
    static int[] GetComList()
    {
        try {
            Assembly comm = Assembly.LoadFrom(Path.Combine(_dlPath, "CYNEVIA.DeviceLink.Common.dll"));
            Type ch = comm.GetType("CYNEVIA.DeviceLink.Common.ComHelper");
            IList list = (IList)ch.InvokeMember("GetComList",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod,
                null, null, null);
            int[] ret = new int[list.Count];
            // The unboxing cast works only if every element is a boxed int; any other type throws
            // and lands in the catch.
            for (int i = 0; i < list.Count; i++) ret[i] = (int)list[i];
            return ret;
        } catch { return new int[0]; }
    }

    static void Main()
    {
        try
        {
            Init();
            Log("Loaded");

            byte com = 0;
            int[] comList = GetComList();
            Log("COM list: [" + string.Join(",", comList) + "]");

            // Ports 1 and 9 are tried when the SDK reports no ports or the lookup failed.
            int[] ports = (comList.Length > 0) ? comList : new int[] { 1, 9 };

            foreach (int port in ports)
            {
                Log("Trying port " + port + "...");
                // The byte cast keeps only the low eight bits, so port 300 would become 44.
                int rs = JSIS2_Init((byte)port);
                int res = JSIS2_GetReturnResult();
                Log("  JSIS2_Init(" + port + ")=" + rs + ", GetReturnResult=" + res);
                if (rs == 0) { com = (byte)port; Log("  -> Success on port " + port); break; }
                // A port whose init failed is released before the next one is tried.
                JSIS2_Release((byte)port);
            }

            // A com of 0 means no port succeeded, so the run ends with CODE=2.
            if (com == 0)
            {
                Console.WriteLine("CODE=2");
                Console.WriteLine("CARD_ID=");
                Console.WriteLine("MSG=初始化失败，无可用端口");
                return;
            }

            Log("Polling on port " + com + "...");
            int totalMs = 15000;
            // The loop makes 50 attempts (elapsed 0, 300, …, 14700), and each attempt sleeps 300
            // ms on top of the call, so the total wait is at least 15 seconds.
            for (int elapsed = 0; elapsed < totalMs; elapsed += 300)
            {
                int rs = JSIS2_GetIDNO(com);
                if (rs == 0)
                {
                    int result = JSIS2_GetReturnResult();
                    string val = JSIS2_GetReturnValue();
                    // A card counts as read only when the call, the stored result and the returned
                    // value all indicate success.
                    if (result == 0 && !string.IsNullOrEmpty(val))
                    {
                        Console.WriteLine("CODE=0");
                        Console.WriteLine("CARD_ID=" + val);
                        Console.WriteLine("MSG=OK");
                        JSIS2_Release(com);
                        return;
                    }
                }
                Thread.Sleep(300);
            }

            // The loop ran out without reading a card, so the run reports CODE=2 and releases the
            // port.
            Console.WriteLine("CODE=2");
            Console.WriteLine("CARD_ID=");
            Console.WriteLine("MSG=超时");
            JSIS2_Release(com);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[CARD_SILENT] ERROR: " + ex.ToString());
            // An exception reports CODE=-1 and leaves any open port unreleased.
            Console.WriteLine("CODE=-1");
            Console.WriteLine("CARD_ID=");
            Console.WriteLine("MSG=" + ex.Message);
        }
    }
}
