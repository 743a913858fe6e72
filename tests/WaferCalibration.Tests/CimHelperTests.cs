/*
 * Tests for the export and import of parameter values by CimHelper, and for Clone and Copy of the
 * calibration parameters. GetPorperties and PorpertiesValue turn an object into a flat string
 * dictionary. Nested names are joined by "-" and list items are numbered from 1. Passing true with
 * a dictionary writes matching values back and leaves absent keys alone. Enums travel as their
 * numbers, and a name is accepted on import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using Zallavo.SemiFramework.DefaultConfig.SemiTermDef;
using Zallavo.SemiFramework.WaferCalibration.Interfaces;
using Zallavo.SemiFramework.WaferCalibration.Parameter;

namespace WaferCalibration.Tests
{
    public class CimHelperTests
    {
        /// <summary>
        /// Exposure 1500 and two lights, 10 and 255, give the list tests known values.
        /// </summary>
        private static WaferAlignParameter AlignParameter()
        {
            Machine.SetUp();
            var parameter = new WaferAlignParameter();
            parameter.WaferEdgeCali.Exposure = 1500;
            parameter.WaferEdgeCali.LightValueList.Add(new LightValueParameter { Name = "Ring", Value = 10 });
            parameter.WaferEdgeCali.LightValueList.Add(new LightValueParameter { Name = "Back", Value = 255 });
            return parameter;
        }

        [Fact]
        public void GetPorperties_FlattensNestedParametersWithPrefixesAndOneBasedIndices()
        {
            using (new TestHost())
            {
                CimPorperty porperty = AlignParameter().GetPorperties();

                // The nested parameter name prefixes the key with "-", and list items get
                // one-based brackets.
                Assert.Equal("1500", porperty.Dic["WaferEdgeCali-Exposure"]);
                Assert.Equal("10", porperty.Dic["WaferEdgeCali-LightValueList[1]-Value"]);
                Assert.Equal("255", porperty.Dic["WaferEdgeCali-LightValueList[2]-Value"]);
                // The light's Name and the FileName are left out of the export.
                Assert.DoesNotContain("WaferEdgeCali-LightValueList[1]-Name", porperty.Dic.Keys);
                Assert.DoesNotContain("FileName", porperty.Dic.Keys);
            }
        }

        [Fact]
        public void PorpertiesValue_WritesValuesBack_EnumsByNameOrNumber_MissingKeysKeepTheValue()
        {
            using (new TestHost())
            {
                var info = new WaferInfoParameter { FlatPosition = EFlatPosition.DegreeZero, Diameter = 200 };
                var cim = new CimHelper();
                // An enum is exported as its integer value in text.
                Assert.Equal(((int)EFlatPosition.DegreeZero).ToString(), cim.PorpertiesValue(info)["FlatPosition"]);

                // The import takes an enum name. The returned dictionary shows the new value as a
                // number, and Diameter, absent from the input, keeps 200.
                var result = cim.PorpertiesValue(info, true, new Dictionary<string, string> { { "FlatPosition", "DegreeOneEighty" } });
                Assert.Equal(EFlatPosition.DegreeOneEighty, info.FlatPosition);
                Assert.Equal(((int)EFlatPosition.DegreeOneEighty).ToString(), result["FlatPosition"]);
                Assert.Equal(200, info.Diameter);

                // A numeric string for an enum is accepted too, together with a plain number.
                cim.PorpertiesValue(info, true, new Dictionary<string, string> { { "FlatPosition", ((int)EFlatPosition.DegreeNintey).ToString() }, { "Diameter", "300" } });
                Assert.Equal(EFlatPosition.DegreeNintey, info.FlatPosition);
                Assert.Equal(300, info.Diameter);

                var align = AlignParameter();
                // Key index [2] targets list element 1; element 0 keeps its 10.
                cim.PorpertiesValue(align, true, new Dictionary<string, string> { { "WaferEdgeCali-LightValueList[2]-Value", "99" } });
                Assert.Equal(99, align.WaferEdgeCali.LightValueList[1].Value);
                Assert.Equal(10, align.WaferEdgeCali.LightValueList[0].Value);
            }
        }

        [Fact]
        public void ChannelList_GivesItsChannelsAndTakesAValueBack()
        {
            using (new TestHost())
            {
                var channels = new WaferChannelListItem();
                // Initial(2) gives two channels, the second being CH2 at 90 degrees.
                channels.Initial(2);

                CimPorperty porperty = channels.GetPorperties();
                Assert.Equal(((int)EChannelType.CH2).ToString(), porperty.Dic["WaferChannelList[2]-ChannelType"]);
                Assert.Equal("90", porperty.Dic["WaferChannelList[2]-Angle"]);

                new CimHelper().PorpertiesValue(channels, true, new Dictionary<string, string> { { "WaferChannelList[2]-Angle", "45" } });
                Assert.Equal(45, channels.WaferChannelList[1].Angle);
                Assert.Equal(0, channels.WaferChannelList[0].Angle);
            }
        }

        /// <summary>
        /// Covers a null string, a nullable double, a get-only int, a flags enum, and lists of
        /// strings and of doubles.
        /// </summary>
        private class CimSample
        {
            public string Name { get; set; }
            public double? Offset { get; set; } = 1.5;
            public int Count => 3;
            public FileShare Share { get; set; } = FileShare.Read | FileShare.Delete;
            public List<string> Tags { get; set; } = new List<string> { "a", "b" };
            public List<double> Heights { get; set; } = new List<double> { 0.5 };
        }

        [Fact]
        public void PorpertiesValue_ExportsNullsFlagsAndSimpleLists_AndTakesItsExportBack()
        {
            var sample = new CimSample();
            var cim = new CimHelper();
            Dictionary<string, string> export = cim.PorpertiesValue(sample);
            // A null string exports as an empty string.
            Assert.Equal("", export["Name"]);
            // FileShare.Read (1) | FileShare.Delete (4) exports as 5.
            Assert.Equal("5", export["Share"]);
            Assert.Equal("b", export["Tags[2]"]);
            // Numbers are formatted with the current culture, so the test formats its expectation
            // the same way.
            Assert.Equal(0.5.ToString(), export["Heights[1]"]);

            export["Offset"] = 2.5.ToString();
            // Feeding the export back restores the flags from "5" and sets the nullable Offset to
            // 2.5.
            cim.PorpertiesValue(sample, true, export);
            Assert.Equal(2.5, sample.Offset);
            Assert.Equal(FileShare.Read | FileShare.Delete, sample.Share);
        }

        [Fact]
        public void GetEnumValue_ThrowsForAnUnknownName()
        {
            Assert.Equal((int)EWaferType.Frame, CimHelper.GetEnumValue(typeof(EWaferType), "Frame"));
            // An enum name the type lacks throws instead of falling back to a default.
            Assert.ThrowsAny<Exception>(() => CimHelper.GetEnumValue(typeof(EWaferType), "Square"));
        }

        [Fact]
        public void Clone_CopiesNestedParametersDeeply()
        {
            using (new TestHost())
            {
                WaferAlignParameter parameter = AlignParameter();
                // Changing the clone's exposure and light leaves the original's values, 1500 and
                // 10, alone.
                var clone = (WaferAlignParameter)parameter.Clone();
                clone.WaferEdgeCali.Exposure = 10;
                clone.WaferEdgeCali.LightValueList[0].Value = 1;

                Assert.Equal(1500, parameter.WaferEdgeCali.Exposure);
                Assert.Equal(10, parameter.WaferEdgeCali.LightValueList[0].Value);
                Assert.Equal(2, clone.WaferEdgeCali.LightValueList.Count);
            }
        }

        /// <summary>
        /// Each call builds new items, so the three parameters below do not share light objects.
        /// </summary>
        private static LightValueListParameter Lights()
        {
            return new LightValueListParameter { new LightValueParameter { Name = "Ring", Value = 10 }, new LightValueParameter { Name = "Back", Value = 255 } };
        }

        [Fact]
        public void CloneAndCopy_SelectTheLightOfTheirOwnList()
        {
            using (new TestHost())
            {
                Machine.SetUp();
                var low = new LowAngleCalibrationParameter { LightValueList = Lights() };
                var high = new HighAngleCalibrationParameter { LightValueList = Lights() };
                var center = new WaferCenterCalibrationParameter { LightValueList = Lights() };
                low.SelectedLightIndex = high.SelectedLightIndex = center.SelectedLightIndex = 1;
                var lowClone = (LowAngleCalibrationParameter)low.Clone();
                var highClone = (HighAngleCalibrationParameter)high.Clone();
                var centerClone = (WaferCenterCalibrationParameter)center.Clone();
                // Assert.Same checks that the selected light is the clone's own list item at index
                // 1, not the original's.
                Assert.Same(lowClone.LightValueList[1], lowClone.SelectedLightValue);
                Assert.Same(highClone.LightValueList[1], highClone.SelectedLightValue);
                Assert.Same(centerClone.LightValueList[1], centerClone.SelectedLightValue);

                var lowCopy = new LowAngleCalibrationParameter();
                var highCopy = new HighAngleCalibrationParameter();
                var centerCopy = new WaferCenterCalibrationParameter();
                // Copy keeps the same rule: SelectedLightValue refers to the copy's own list item.
                lowCopy.Copy(low);
                highCopy.Copy(high);
                centerCopy.Copy(center);
                Assert.Same(lowCopy.LightValueList[1], lowCopy.SelectedLightValue);
                Assert.Same(highCopy.LightValueList[1], highCopy.SelectedLightValue);
                Assert.Same(centerCopy.LightValueList[1], centerCopy.SelectedLightValue);
            }
        }
    }
}
