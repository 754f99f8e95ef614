/*
 * Reads a card number from a serial-port card reader through native functions, then reports the
 * outcome as a ResultData code and message. ReadCard picks a starting port from the stored
 * configuration and the ports now present, then calls ReadCardInternal. That method opens the port
 * with Init, reads with GetResult and always releases the port afterwards. If the first port does
 * not give code 0 or 3, every listed port is tried in order, and the first that does is saved back
 * to the configuration. The port number is static and shared, while the last card number is kept
 * per instance to pick the voice prompt.
 */
using CYNEVIA.DeviceLink.Common;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace CYNEVIA.DeviceLink.PrineTo
{
    /// <summary>
    /// Codes returned are the SDK result values 0 to 4, plus -1 for exceptions and -1000 when no
    /// serial port is found.
    /// </summary>
    public class ELDETIACardHelper
    {
        /// <summary>
        /// Card number from the last successful read. An empty value or a different number makes
        /// the reader play the success prompt; an equal one plays the no-change prompt.
        /// </summary>
        private string _lastResult = string.Empty;
        string _configPortKey = "IplugPrineTo_ELDETIACardHelper_Port";

        /// <summary>
        /// 公共的静态获取实例的属性
        /// </summary>
        public static ELDETIACardHelper Instance//对外提供访问属性
        {
            // Every access builds a new object, so _lastResult starts empty on each one; only the
            // static _comNo carries over between calls.
            get { return new ELDETIACardHelper(); }
        }

        /// <summary>
        /// Opens the reader on the current _comNo. Code is taken from JSIS2_GetReturnResult rather
        /// than from the value JSIS2_Init returns. On failure the message is the SDK's returned
        /// text, or a fixed fallback when that is null.
        /// </summary>
        private ResultData Init()
        {
            try
            {
                int initResult = ELDETIACardSDK.JSIS2_Init(_comNo);
                LogHelper.Debug(string.Format("初始化读卡设备，端口为{0}，初始化串口JSSTCardSDK.JSIS2_Init()结果：{1}", _comNo, initResult));
                LogHelper.Debug(string.Format("初始化读卡设备JSSTCardSDK.JSIS2_GetReturnResult()结果为：{0}", ELDETIACardSDK.JSIS2_GetReturnResult()));
                return new ResultData
                {
                    Code = ELDETIACardSDK.JSIS2_GetReturnResult(),
                    Msg = ELDETIACardSDK.JSIS2_GetReturnResult() == 0 ? "初始化成功" : ELDETIACardSDK.JSIS2_GetReturnValue() == null ? "读卡器初始化失败，请检查设备连接和驱动。" : ELDETIACardSDK.JSIS2_GetReturnValue(),
                };
            }
            catch (COMException ex)
            {
                LogHelper.Error(ex);
                return new ResultData
                {
                    Code = -1,
                    Msg = "COM返回异常：1、检查COM连接 2、检查COM组件是否注册",
                };
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
                return new ResultData
                {
                    Code = -1,
                    Msg = ex.Message,
                };
            }
        }

        /// <summary>
        /// Tries the configured port first and falls back to scanning all ports. Codes 0 and 3 (no
        /// card or card unchanged) both end the search.
        /// </summary>
        public ResultData ReadCard()
        {
            _comNo = Configuration.ComPort4PrineTo;
            // Port names from ComHelper become byte numbers, and the list order sets the order in
            // which ports are scanned below.
            List<byte> comList = ComHelper.GetComList().ConvertAll<byte>(Convert.ToByte);
            if (comList.Count > 0)
            {
                var strComList = string.Empty;
                comList.ForEach(x => { strComList = strComList + x.ToString() + ","; });
                LogHelper.Debug(string.Format("获取到串口列表：{0}", strComList));
                // Example: configured port 7 with ports 3 and 5 present starts at port 3.
                if (!comList.Contains(_comNo))
                {
                    _comNo = comList[0];
                }
            }
            else
            {
                // With no ports present, nothing is opened and -1000 is returned.
                return new ResultData()
                {
                    Code = -1000,
                    Msg = "读卡失败，未获取到串口信息，请检查设备是否连接或驱动是否安装。"
                };
            }

            LogHelper.Debug(string.Format("读卡器尝试上次成功端口{0}", _comNo));
            var resultData = ReadCardInternal();
            if (resultData.Code == 0 || resultData.Code == 3)
            {
                LogHelper.Debug(string.Format("------读卡器【接口最终返回结果】：{0}------------", resultData.GetStringByObject()));
                return resultData;
            }
            else
            {
                // The scan starts over from the first port, so the port just tried is tried again.
                // After the loop, resultData holds the outcome of the last port tried.
                resultData = new ResultData();
                for (int i = 0; i < comList.Count; i++)
                {
                    // Waits 10 ms before each attempt, after the previous attempt has released its
                    // port.
                    Thread.Sleep(10);
                    _comNo = comList[i];
                    LogHelper.Debug(string.Format("读卡器尝试端口{0}", _comNo));
                    resultData = ReadCardInternal();
                    LogHelper.Debug(string.Format("------读卡器SDK在当前端口{0}返回结果：{1}------------", _comNo, resultData.GetStringByObject()));
                    if (resultData.Code == 0 || resultData.Code == 3)
                    {
                        // Only a port found during the scan is saved; a success on the first
                        // attempt leaves the configuration as it was.
                        Configuration.ComPort4PrineTo = _comNo;
                        LogHelper.Debug(string.Format("读卡成功，保存端口{0}", _comNo));
                        LogHelper.Debug(string.Format("------读卡器【接口最终返回结果】：{0}------------", resultData.GetStringByObject()));
                        return resultData;
                    }
                    else if (i == comList.Count - 1 && resultData.Code == 2)
                    {
                        // On the last port, code 2 (communication failure or no card) is returned
                        // as it stands.
                        LogHelper.Debug(string.Format("------读卡器【接口最终返回结果】：{0}------------", resultData.GetStringByObject()));
                        return resultData;
                    }
                }

                // Reached when no port gave 0 or 3 and the last port's code was not 2, such as 1,
                // 4 or -1.
                LogHelper.Debug(string.Format("------读卡器【接口最终返回结果】：{0}------------", resultData.GetStringByObject()));
                return resultData;
            }
        }

        /// <summary>
        /// Static, so the last port chosen is shared by every instance and is where the next Init,
        /// read and release all go.
        /// </summary>
        private static byte _comNo = 0;
        /// <summary>
        /// Runs one open-read-release cycle on _comNo. If Init fails, its result is returned
        /// directly and GetResult is skipped; exceptions become code -1.
        /// </summary>
        private ResultData ReadCardInternal()
        {
            try
            {
                var initResult = Init();
                if (initResult.Code != 0)
                    return initResult;
                return GetResult();
            }
            catch (COMException e)
            {
                LogHelper.Error(e);
                return new ResultData
                {
                    Code = -1,
                    Msg = "与设备通信出现异常，请稍后重试",
                };
            }
            catch (Exception e)
            {
                LogHelper.Error(e);
                return new ResultData
                {
                    Code = -1,
                    Msg = e.Message,
                };
            }
            finally
            {
                // Release runs in every case, including a failed Init. Its own exceptions are only
                // logged, so they cannot replace the result being returned.
                try
                {
                    ELDETIACardSDK.JSIS2_Release(_comNo);
                }
                catch (Exception e)
                {
                    LogHelper.Error("释放串口资源JSSTCardSDK.JSIS2_Release()异常：" + e);
                }
            }
        }

        /// <summary>
        /// Calls the read function and then fetches the value and code straight after, as the SDK
        /// expects these calls to follow the read immediately.
        /// </summary>
        private ResultData GetResult()
        {
            var result = new ResultData();
            ELDETIACardSDK.JSIS2_GetIDNO(_comNo);
            var cardinfo = ELDETIACardSDK.JSIS2_GetReturnValue();
            result.Code = ELDETIACardSDK.JSIS2_GetReturnResult();
            LogHelper.Debug(string.Format("ELDETIACardSDK.JSIS2_GetReturnResult()读卡结果为：{0}", result.Code));
            switch (result.Code)
            {
                case 0:
                    result.Msg = "读取成功";
                    result.Result = cardinfo;
                    // Example: reading 123 then 123 again on the same instance plays SpeakOne,
                    // then SpeakThree. A code 3 in between clears _lastResult, so the next 123
                    // plays SpeakOne again.
                    if (_lastResult == string.Empty || cardinfo != _lastResult)
                    {
                        ELDETIACardSDK.JSIS2_SpeakOne(_comNo);
                        _lastResult = cardinfo;
                    }
                    else
                    {
                        ELDETIACardSDK.JSIS2_SpeakThree(_comNo);
                    }
                    break;
                case 1:
                    result.Msg = "请检查设备是否正常连接"; break;
                case 2:
                    result.Msg = "通信失败或未检测到卡"; break;
                case 3:
                    ELDETIACardSDK.JSIS2_SpeakThree(_comNo);
                    // Clearing the stored number means the next successful read is treated as a
                    // new card.
                    _lastResult = string.Empty;
                    result.Msg = "无卡或卡无变化"; break;
                case 4:
                    result.Msg = "参数错误"; break;
                // Any code outside 0 to 4, including negative values, gets the generic message.
                default:
                    result.Msg = "未知错误，请稍后再试";
                    break;
            }
            return result;
        }
    }

    /// <summary>
    /// Native entry points of libs\PrineTo\PrineTo.dll, loaded by relative path with the cdecl
    /// convention. Each port-taking function receives the serial port number as a byte, and results
    /// are read back afterwards through JSIS2_GetReturnResult and JSIS2_GetReturnValue.
    /// </summary>
    internal class ELDETIACardSDK
    {
        /// <summary>
        /// 初始化函数
        /// </summary>
        /// <param name="COM">串口号</param>
        [DllImport("libs\\PrineTo\\PrineTo.dll", EntryPoint = "JSIS2_Init", CallingConvention = CallingConvention.Cdecl)]
        public static extern int JSIS2_Init(byte COM);

        /// <summary>
        /// 释放串口函数
        /// </summary>
        /// <param name="COM">串口号</param>
        [DllImport("libs\\PrineTo\\PrineTo.dll", EntryPoint = "JSIS2_Release", CallingConvention = CallingConvention.Cdecl)]
        public static extern void JSIS2_Release(byte COM);

        /// <summary>
        /// 播放语音 “读卡成功”
        /// </summary>
        /// <param name="COM">串口号</param>
        [DllImport("libs\\PrineTo\\PrineTo.dll", EntryPoint = "JSIS2_SpeakOne", CallingConvention = CallingConvention.Cdecl)]
        public static extern int JSIS2_SpeakOne(byte COM);

        /// <summary>
        /// 播放语音 “无卡或卡无变化”
        /// </summary>
        /// <param name="COM">串口号</param>
        [DllImport("libs\\PrineTo\\PrineTo.dll", EntryPoint = "JSIS2_SpeakThree", CallingConvention = CallingConvention.Cdecl)]
        public static extern int JSIS2_SpeakThree(byte COM);

        /// <summary>
        /// 读取卡号函数
        /// </summary>
        /// <param name="COM">串口号</param>
        [DllImport("libs\\PrineTo\\PrineTo.dll", EntryPoint = "JSIS2_GetIDNO", CallingConvention = CallingConvention.Cdecl)]
        public static extern int JSIS2_GetIDNO(byte COM);

        /// <summary>
        /// 读取返回结果函数，读卡函数执行后，应该立即调用此函数接收读卡结果
        /// </summary>
        /// <returns>0 读卡成功 1 设备未连接 2 通信失败或未检测到卡 3 无卡或卡无变化 4 参数错误</returns>
        [DllImport("libs\\PrineTo\\PrineTo.dll", EntryPoint = "JSIS2_GetReturnResult", CallingConvention = CallingConvention.Cdecl)]
        public static extern int JSIS2_GetReturnResult();

        /// <summary>
        /// 读卡返回的卡号，读卡函数执行后，应该立即调用此函数
        /// </summary>
        [DllImport("libs\\PrineTo\\PrineTo.dll", EntryPoint = "JSIS2_GetReturnValue", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern string JSIS2_GetReturnValue();
    }
}
