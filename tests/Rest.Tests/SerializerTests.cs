/*
 * Tests for the JSON content serializer and for DictionaryConverter. The serializer must write
 * camelCase names, leave out null properties, write TimeSpan as an ISO 8601 duration, and return
 * the type's default for blank input. The converter tests check that JSON objects become
 * dictionaries with PascalCase keys. They also check that each number lands in a fitting CLR type,
 * or in the dictionary's declared value type.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Rest.Serialization;
using Xunit;

namespace Rest.Tests
{
    public class SerializerTests
    {
        public class Job
        {
            public string JobName { get; set; }
            public string Owner { get; set; }
            public TimeSpan Duration { get; set; }
            public TimeSpan? Pause { get; set; }
        }

        [Fact]
        public void JsonContentSerializer_WritesCamelCaseWithoutNullsAndIsoDurations()
        {
            var serializer = new JsonContentSerializer();

            var json = serializer.Serialize(new Job { JobName = "build", Duration = TimeSpan.FromSeconds(90) }, false);
            // Owner and Pause are null, so both are left out. Ninety seconds is written as
            // PT1M30S, one minute thirty seconds.
            Assert.Equal("{\"jobName\":\"build\",\"duration\":\"PT1M30S\"}", json);

            var job = serializer.Deserialize<Job>("{\"jobName\":\"build\",\"duration\":\"PT1M30S\",\"pause\":null}");
            Assert.Equal(("build", TimeSpan.FromSeconds(90), (TimeSpan?) null), (job.JobName, job.Duration, job.Pause));
            // Input that is whitespace or empty yields default: null for a class and 0 for int.
            Assert.Null(serializer.Deserialize<Job>(" "));
            Assert.Equal(0, serializer.Deserialize<int>(""));
        }

        [Fact]
        public void DictionaryConverter_ReadsNestedValuesWithPascalCaseKeys()
        {
            var result = JsonConvert.DeserializeObject<IDictionary<string, object>>(
                "{\"userName\":\"ann\",\"count\":3,\"big\":5000000000,\"ratio\":0.1,\"address\":{\"city\":\"Oslo\"},\"tags\":[1,{\"kind\":\"x\"}]}",
                new DictionaryConverter());

            Assert.Equal("ann", result["UserName"]);
            // 3 fits in an int, while 5000000000 exceeds int.MaxValue (2147483647) and so becomes
            // a long.
            Assert.IsType<int>(result["Count"]);
            Assert.IsType<long>(result["Big"]);
            // A JSON fraction is read as decimal, so 0.1 compares exactly with 0.1m.
            Assert.Equal(0.1m, result["Ratio"]);
            Assert.Equal("Oslo", ((IDictionary<string, object>) result["Address"])["City"]);
            // Arrays come back as List<object>, and objects nested in them also become
            // dictionaries with PascalCase keys.
            var tags = (List<object>) result["Tags"];
            Assert.Equal(1, tags[0]);
            Assert.Equal("x", ((IDictionary<string, object>) tags[1])["Kind"]);
        }

        [Fact]
        public void DictionaryConverter_ConvertsValuesToTheValueType()
        {
            var converter = new DictionaryConverter();

            // With a typed value parameter, the JSON 3 becomes a long, 2 becomes a double and 0.5
            // becomes the string "0.5". Lists and nested dictionaries convert their elements the
            // same way.
            Assert.Equal(3L, JsonConvert.DeserializeObject<Dictionary<string, long>>("{\"count\":3}", converter)["Count"]);
            Assert.Equal(2.0, JsonConvert.DeserializeObject<Dictionary<string, double>>("{\"ratio\":2}", converter)["Ratio"]);
            Assert.Equal("0.5", JsonConvert.DeserializeObject<Dictionary<string, string>>("{\"ratio\":0.5}", converter)["Ratio"]);
            Assert.Equal(new List<long> { 1, 2 }, JsonConvert.DeserializeObject<Dictionary<string, List<long>>>("{\"ids\":[1,2]}", converter)["Ids"]);
            Assert.Equal(7L, JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, long>>>("{\"sizes\":{\"big\":7}}", converter)["Sizes"]["Big"]);
        }
    }
}
