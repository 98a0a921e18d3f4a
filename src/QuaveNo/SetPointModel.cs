/*
 * Exposes entries of one PMMMeasurement's Values array as named properties. They read and write
 * the shared array directly, so a change through a property also changes the measurement.
 * IsEnabled and IsSelected are plain stored flags. The class derives from Java.Lang.Object so
 * instances can be passed to Android Java APIs.
 */
using System;
using Android.Content;
using Android.Util;
using Java.Interop;
using Android.Runtime;
using Android.Widget;
using Android.Graphics;
using Android.Views;
using Android.App;
using Java.Lang;
using OxyPlot.Xamarin.Android;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;

namespace QuaveNo
{
    public class SetPointModel : Java.Lang.Object
    {
        /// <summary>
        /// Properties index Values directly, so it must be non-null and hold at least
        /// NumberOfParameter (20) entries, the size handleFrame creates for live frames; otherwise
        /// any access throws.
        /// </summary>
        private PMMMeasurement _measurement;


        /// <summary>
        /// Reads the live-measurement index layout; history rows are copied into that layout when
        /// they are read.
        /// </summary>
        public double Power
        {
            get
            {
                return _measurement.Values[DataTypeMapping.MeasuredPowerIndex];
            }
            set
            {
                _measurement.Values[DataTypeMapping.MeasuredPowerIndex] = value;
            }
        }

        /// <summary>
        /// PeakPower, CorrAveragePower and BurstTime are computed by PMMMeasurement, so writing
        /// them here changes only the stored result, not the values it was derived from.
        /// </summary>
        public double PeakPower
        {
            get
            {
                return _measurement.Values[DataTypeMapping.PeakPowerIndex];
            }
            set
            {
                _measurement.Values[DataTypeMapping.PeakPowerIndex] = value;
            }
        }

        public double Energy
        {
            get
            {
                return _measurement.Values[DataTypeMapping.MeasuredEnergyIndex];
            }
            set
            {
                _measurement.Values[DataTypeMapping.MeasuredEnergyIndex] = value;
            }
        }

        public double CorrBurstTime
        {
            get
            {
                return _measurement.Values[DataTypeMapping.CorrBurstTimeIndex];
            }
            set
            {
                _measurement.Values[DataTypeMapping.CorrBurstTimeIndex] = value;
            }
        }

        public double CorrAveragePower
        {
            get
            {
                return _measurement.Values[DataTypeMapping.CorrAveragePowerIndex];
            }
            set
            {
                _measurement.Values[DataTypeMapping.CorrAveragePowerIndex] = value;
            }
        }

        public double NumberOfPulses
        {
            get
            {
                return _measurement.Values[DataTypeMapping.NumberOfPulsesIndex];
            }
            set
            {
                _measurement.Values[DataTypeMapping.NumberOfPulsesIndex] = value;
            }
        }

        public double BurstTime
        {
            get
            {
                return _measurement.Values[DataTypeMapping.BurstTimeIndex];
            }
            set
            {
                _measurement.Values[DataTypeMapping.BurstTimeIndex] = value;
            }
        }

        public int IsEnabled
        {
            get; set;
        }

        public bool IsSelected { get; set; }

        /// <summary>
        /// Keeps a reference to the measurement rather than a copy.
        /// </summary>
        public SetPointModel(PMMMeasurement measurement)
        {
            _measurement = measurement;
        }
    }

}
