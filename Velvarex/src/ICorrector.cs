/*
 * The types that the corrector drivers and CorrectorWorker share: the driver interface, the
 * archive row, the device's fixed and changing values, and the corrector type.
 */
using System;
using System.Collections.Generic;

namespace Velvarex
{
    public enum CorrectorType
    {
        Null,
        Corus,
        mElcor2,
        SevcD,
        EK260,
        PRIZ,
        SPG741
    }

    /// <summary>
    /// One hourly or daily archive record; Available is 1 for a record that holds data.
    /// </summary>
    public struct MainData
    {
        public DateTime Date;
        public double P;
        public double T;
        public double Vc;
        public double Vp;
        public double Vc_narast;
        public double Vp_narast;
        public long Avariya;
        public int Available;
    }

    public struct CorrectorProperties
    {
        public string SerialNumber;
        public string SoftVersion;
    }

    public struct CorrectorChangableData
    {
        public double P;
        public double T;
        public double Qc;
        public double Qp;
        public double Vc_narast;
        public double Vp_narast;
    }

    public interface ICorrector
    {
        bool OpenSession();
        bool CloseSession();
        string GetCorrectorStatus();
        DateTime GetCorrectorTime();
        CorrectorProperties GetGeneralCurrentData();
        CorrectorChangableData GetChangableCurrentData();
        List<MainData> GetChasData(DateTime DateFrom, DateTime DateTo);
        List<MainData> GetSutData(DateTime DateFrom, DateTime DateTo);
    }
}
