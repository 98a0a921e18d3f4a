/*
 * Decodes a completed PMMFrame into a Values array of doubles. Live measurement frames fill the
 * fixed index layout of DataTypeMapping, scaled down, and add derived burst time and power
 * figures. An EEPROM data frame whose third byte is 0 holds a 1024-byte history ring, which is
 * unpacked into rows of eight values in reverse of the order they are read. IsHistory tells
 * callers which layout Values has.
 */
using System;
using System.Collections.Generic;

namespace QuaveNo
{
    public class PMMMeasurement
    {
        /// <summary>
        /// Status word taken from bytes 2 and 3 of a live frame; history frames leave it unchanged.
        /// </summary>
        public int Status;
        public Double[] Values;

        /// <summary>
        /// Set when Values holds history rows instead of the live layout. Nothing here resets it,
        /// so a reused instance stays marked.
        /// </summary>
        public bool IsHistory;


        /// <summary>
        /// hasExtendedHistory selects 32-byte history records instead of 16-byte ones. Frames of
        /// other types, and EEPROM frames with a non-zero third byte, leave the object untouched.
        /// </summary>
        public void handleFrame(PMMFrame frame, bool hasExtendedHistory)
        {
            ushort frameType = BitConverter.ToUInt16(ConverterTools.RevertBytes(frame.Data, 0, 2), 0);

            if (frameType == DataTypeMapping.MeasurementFrame || frameType == DataTypeMapping.MeasurementFrame121)
            {
                // A fresh array for each frame, so any field a short frame lacks stays 0.
                Values = new double[ DataTypeMapping.NumberOfParameter ];
                handleMeasurement(frame);
            }
            else if (frameType == DataTypeMapping.EEpromDataFrame && frame.Data[2] == 0)
            {
                IsHistory = true;
                handleStoredMeasurements(frame, hasExtendedHistory);
            }
        }

        /// <summary>
        /// Starts after the 2-byte id and the status word. Each Variables entry consumes 4, 2 or 1
        /// bytes by type, and the loop stops as soon as the frame runs out. Example: a 51-byte
        /// MeasurementFrame leaves 47 bytes, which cover entries 0 to 12 exactly (44 + 1 + 2), so
        /// onTime, offTime and numberOfPulses stay 0.
        /// </summary>
        private void handleMeasurement(PMMFrame frame)
        {
            int dataIndex = 2;

            if (dataIndex + 2 <= frame.Data.Length)
            {
                // Read low byte first, unlike the 32-bit fields, which are big-endian.
                Status = (frame.Data[dataIndex + 1] << 8) | (frame.Data[dataIndex]);
            }
            dataIndex = dataIndex + 2;
            

            for (int i = 0; i < DataTypeMapping.Variables.Length; i++)
            {
                if (DataTypeMapping.Variables[i].Type == DataTypeMapping.UIntType)
                {
                    if (dataIndex + 4 > frame.Data.Length)
                        break;
                    double value = BitConverter.ToUInt32(ConverterTools.RevertBytes(frame.Data, dataIndex, 4), 0);
                    Values[i] = value;
                    dataIndex = dataIndex + 4;
                }
                else if (DataTypeMapping.Variables[i].Type == DataTypeMapping.IntType)
                {
                    if (dataIndex + 4 > frame.Data.Length)
                        break;
                    double value = BitConverter.ToInt32(ConverterTools.RevertBytes(frame.Data, dataIndex, 4), 0);
                    Values[i] = value;
                    dataIndex = dataIndex + 4;
                }
                else if( DataTypeMapping.Variables[i].Type == DataTypeMapping.UShortType)
                {
                    if (dataIndex + 2 > frame.Data.Length)
                        break;
                    int value = (frame.Data[dataIndex + 1] << 8) | (frame.Data[dataIndex]);
                    Values[i] = value;
                    dataIndex = dataIndex + 2;
                }
                else if (DataTypeMapping.Variables[i].Type == DataTypeMapping.ByteType)
                {
                    // No length check is needed, because the check after each field stops the loop
                    // before the data runs out.
                    int value = frame.Data[dataIndex];
                    Values[i] = value;
                    dataIndex++;
                }

                if( dataIndex >= frame.Data.Length)
                {
                    break;
                }
            }
           

            // Battery handling

            double batteryValue = Values[DataTypeMapping.BatteryIndex];
            // Maps the raw battery reading piecewise linearly onto 0 to 100. Readings below 3200
            // give 0; the bands are 3200 to 3300 for 0 to 10, up to 3390 for 40, up to 3470 for
            // 80, up to 3590 for 92 and up to 3670 for 100. Example: 3400 gives (3400 - 3390) / 2
            // + 40 = 45.
            double batteryPercentage = 0;
            if (batteryValue >= 3200 && batteryValue < 3300)
            {
                batteryPercentage = (batteryValue - 3200.0) / 10.0;
            }
            else if (batteryValue >= 3300 && batteryValue < 3390)
            {
                batteryPercentage = (batteryValue - 3300.0) / 3.0 + 10.0;
            }
            else if (batteryValue >= 3390 && batteryValue < 3470)
            {
                batteryPercentage = (batteryValue - 3390.0) / 2.0 + 40.0;
            }
            else if (batteryValue >= 3470 && batteryValue < 3590)
            {
                batteryPercentage = (batteryValue - 3470.0) / 10.0 + 80.0;
            }
            else if (batteryValue >= 3590 && batteryValue < 3670)
            {
                batteryPercentage = (batteryValue - 3590.0) / 10.0 + 92.0;
            }
            else if (batteryValue >= 3670)
            {
                batteryPercentage = 100;
            }

            Values[DataTypeMapping.BatteryIndex] = batteryPercentage;

            // Divides these fields by 1000, so a raw 25000 becomes 25.0. Battery, state,
            // thermalization time and pulse count keep their values.
            Values[DataTypeMapping.RemainingCapacityIndex] = Values[DataTypeMapping.RemainingCapacityIndex] / 1000.0;
            Values[DataTypeMapping.AbsorberTemperatureIndex] = Values[DataTypeMapping.AbsorberTemperatureIndex] / 1000.0;
            Values[DataTypeMapping.Housing1TemperatureIndex] = Values[DataTypeMapping.Housing1TemperatureIndex] / 1000.0;
            Values[DataTypeMapping.Housing2TemperatureIndex] = Values[DataTypeMapping.Housing2TemperatureIndex] / 1000.0;
            Values[DataTypeMapping.Housing3TemperatureIndex] = Values[DataTypeMapping.Housing3TemperatureIndex] / 1000.0;
            Values[DataTypeMapping.MeasuredEnergyIndex] = Values[DataTypeMapping.MeasuredEnergyIndex] / 1000.0;
            Values[DataTypeMapping.MeasuredPowerIndex] = Values[DataTypeMapping.MeasuredPowerIndex] / 1000.0;
            Values[DataTypeMapping.CorrBurstTimeIndex] = Values[DataTypeMapping.CorrBurstTimeIndex] / 1000.0;
            Values[DataTypeMapping.MeasuredPowerUncorrIndex] = Values[DataTypeMapping.MeasuredPowerUncorrIndex] / 1000.0;
            Values[DataTypeMapping.TemperatureDifferenceIndex] = Values[DataTypeMapping.TemperatureDifferenceIndex] / 1000.0;
            Values[DataTypeMapping.OnTimeIndex] = Values[DataTypeMapping.OnTimeIndex] / 1000.0;
            Values[DataTypeMapping.OffTimeIndex] = Values[DataTypeMapping.OffTimeIndex] / 1000.0;

            // Calculate additional Values

            Values[DataTypeMapping.BurstTimeIndex] = Values[DataTypeMapping.OnTimeIndex] + Values[DataTypeMapping.OffTimeIndex];
            // Average power is energy / (burst time / 1000). With a burst time of 0, double
            // division gives infinity or NaN instead of throwing.
            Values[DataTypeMapping.AveragePowerIndex] = Values[DataTypeMapping.MeasuredEnergyIndex] / (Values[DataTypeMapping.BurstTimeIndex] / 1000.0);

            int numberOfPulses = (int)Values[DataTypeMapping.NumberOfPulsesIndex];
            // With several pulses, one average off gap, offTime / (pulses - 1), is added to the
            // burst time, replacing CorrBurstTime. Example: on 80, off 20 and 5 pulses give 100 +
            // 20 / 4 = 105. With 0 or 1 pulse, the scaled frame value is kept and CorrAveragePower
            // stays 0.
            if (numberOfPulses > 1)
            {
                Values[DataTypeMapping.CorrBurstTimeIndex] = Values[DataTypeMapping.BurstTimeIndex] + (Values[DataTypeMapping.OffTimeIndex] / (numberOfPulses - 1));
                Values[DataTypeMapping.CorrAveragePowerIndex] = Values[DataTypeMapping.MeasuredEnergyIndex] / (Values[DataTypeMapping.CorrBurstTimeIndex] / 1000.0);
            }

            double energy = Values[DataTypeMapping.MeasuredEnergyIndex];
            double onTime = Values[DataTypeMapping.OnTimeIndex];
            // An on time at or below 1 gives a peak power of 0, which avoids dividing by a tiny
            // on time.
            if (onTime > 1)
            {
                // Example: energy 2 with an on time of 500 gives 2 / 0.5 = 4.
                Values[DataTypeMapping.PeakPowerIndex] = energy / (onTime / 1000.0);
            }
            else
            {
                Values[DataTypeMapping.PeakPowerIndex] = 0;
            }
        }

        /// <summary>
        /// Unpacks a history dump of 1024 bytes after a 3-byte prefix. Each record holds power,
        /// corrected burst time, burst time and energy as big-endian 32-bit values, and is 16 bytes
        /// long, or 32 with extended history. A first pass finds the end of the last all-0xFF
        /// record. Reading starts there, wraps to the start, and stops on returning to that point
        /// or at the first blank record.
        /// </summary>
        private void handleStoredMeasurements(PMMFrame frame, bool hasExtendedHistory)
        {
            int index = 3;

            // Any other length leaves Values untouched.
            if (frame.DataLength - index == 1024)
            {
                int firstMeasurement = index;
                int lastMeasurement = index;

                while (index < frame.DataLength)
                {
                    uint power = BitConverter.ToUInt32(ConverterTools.RevertBytes(frame.Data, index, 4), 0);
                    index = index + 4;
                    uint corrBurstTime = BitConverter.ToUInt32(ConverterTools.RevertBytes(frame.Data, index, 4), 0);
                    index = index + 4;
                    uint storedBurstTime = BitConverter.ToUInt32(ConverterTools.RevertBytes(frame.Data, index, 4), 0);
                    index = index + 4;
                    uint storedEnergy = BitConverter.ToUInt32(ConverterTools.RevertBytes(frame.Data, index, 4), 0);
                    index = index + 4;

                    if (hasExtendedHistory)
                    {
                        // The four extended fields are not needed to find blank records.
                        index = index + 16;
                    }

                    // Keeps the position just past the last blank record. If there is none,
                    // reading starts at the first record.
                    if (power == 0xFFFFFFFF && corrBurstTime == 0xFFFFFFFF && storedBurstTime == 0xFFFFFFFF && storedEnergy == 0xFFFFFFFF)
                    {
                        lastMeasurement = index;
                    }
                }

                index = lastMeasurement;

                List<double> valuesList = new List<double>();
                while (true)
                {
                    // Wraps at the end of the data, and reaching the starting point again ends the
                    // loop, so each record is read at most once.
                    if( index >= frame.DataLength)
                    {
                        index = firstMeasurement;
                        if (index == lastMeasurement)
                            break;
                    }

                    double power = BitConverter.ToUInt32(ConverterTools.RevertBytes(frame.Data, index, 4), 0);
                    index = index + 4;
                    double corrBurstTime = BitConverter.ToUInt32(ConverterTools.RevertBytes(frame.Data, index, 4), 0);
                    index = index + 4;
                    double storedBurstTime = BitConverter.ToUInt32(ConverterTools.RevertBytes(frame.Data, index, 4), 0);
                    index = index + 4;
                    double storedEnergy = BitConverter.ToUInt32(ConverterTools.RevertBytes(frame.Data, index, 4), 0);
                    index = index + 4;
                   
                    double offTime = 0;
                    double onTime = 0;
                    double numberPulses = 0;
                    if (hasExtendedHistory)
                    {
                        onTime = BitConverter.ToUInt32(ConverterTools.RevertBytes(frame.Data, index, 4), 0);
                        index = index + 4;
                        offTime = BitConverter.ToUInt32(ConverterTools.RevertBytes(frame.Data, index, 4), 0);
                        index = index + 4;
                        numberPulses = BitConverter.ToUInt32(ConverterTools.RevertBytes(frame.Data, index, 4), 0);
                        index = index + 4;
                        // The fourth extended field is not used.
                        index = index + 4;
                    }

                    // These are doubles here, so >= MaxValue holds only for the raw value
                    // 0xFFFFFFFF.
                    if (power >= UInt32.MaxValue && corrBurstTime >= UInt32.MaxValue && storedBurstTime >= UInt32.MaxValue && storedEnergy >= UInt32.MaxValue)
                    {
                        // All data is 0xFF and invalid
                        break;
                    }

                    // Power and corrected burst time are divided by 1000, and their product
                    // divided by another 1000 gives energy; raw 5000 and 2000 give 5 × 2 / 1000 =
                    // 0.01.
                    power = power / 1000.0;
                    corrBurstTime = corrBurstTime / 1000.0;


                    double energy = (power * corrBurstTime) / 1000.0;
                    onTime = onTime / 1000.0;
                    offTime = offTime / 1000.0;

                    double burstTime = 0;
                    double averagePower = 0;
                    double corrAveragePower = 0;
                    double peakPower = 0;

                    int numberofPulses = (int)numberPulses;
                    // Without extended history the pulse count is 0, so burst time, average power
                    // and peak power stay 0.
                    if (numberofPulses > 0)
                    {
                        burstTime = (onTime + offTime);
                        averagePower = energy / (burstTime / 1000.0);

                        if (onTime > 1)
                        {
                            peakPower = energy / (onTime / 1000.0);
                        }
                    }

                    // corrBurstTime is overwritten only for several pulses; otherwise it keeps the
                    // stored value scaled above.
                    if (numberofPulses > 1)
                    {
                        corrBurstTime = burstTime + offTime / (numberofPulses - 1);
                        corrAveragePower = energy / (corrBurstTime / 1000.0);
                    }

                    // Each row holds eight values in this order: power, peak power, energy,
                    // corrected burst time, corrected average power, average power, pulses and
                    // burst time.
                    valuesList.Add(power);
                    valuesList.Add(peakPower);
                    valuesList.Add(energy);
                    valuesList.Add(corrBurstTime);
                    valuesList.Add(corrAveragePower);
                    valuesList.Add(averagePower);
                    valuesList.Add(numberPulses);
                    valuesList.Add(burstTime);
                }

                // Copies rows back to front, so the last record read comes first. With three rows,
                // row 0 lands at offset 16, row 1 at 8 and row 2 at 0. With no rows, Values is not
                // replaced.
                if (valuesList.Count >= 8)
                {
                    int size = valuesList.Count;
                    Values = new double[size];

                    int a = -1;
                    for (int i = 0; i < size; i += 8)
                    {
                        a = size - i - 8;
                        Values[a]   = valuesList[i];
                        Values[a + 1] = valuesList[i+1];
                        Values[a + 2] = valuesList[i+2];
                        Values[a + 3] = valuesList[i+3];
                        Values[a + 4] = valuesList[i+4];
                        Values[a + 5] = valuesList[i+5];
                        Values[a + 6] = valuesList[i+6];
                        Values[a + 7] = valuesList[i+7];
                    }
                }
            }
        }
    }
}
