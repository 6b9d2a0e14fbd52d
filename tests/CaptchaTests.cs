using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.Tracing;
using System.Linq;
using Xunit;

namespace EVLALIN.Common.Captcha
{
    public class CaptchaTests
    {
        /// <summary>
        /// Keeps each event it receives, so a test can inspect events after writing them instead of
        /// printing them as ConsoleListener does.
        /// </summary>
        private class Listener : EventListener
        {
            public readonly List<EventWrittenEventArgs> Events = new List<EventWrittenEventArgs>();

            protected override void OnEventWritten(EventWrittenEventArgs eventData)
            {
                Events.Add(eventData);
            }
        }

        [Fact]
        public void CreateCaptchaTokenMakesDistinctTokensOfFiftyAllowedCharacters()
        {
            var captcha = new TokenCaptcha();
            string token = captcha.CreateCaptchaToken();
            // Fifty characters, each an uppercase letter, a digit, an underscore or a hyphen.
            Assert.Matches("^[A-Z0-9_-]{50}$", token);
            // Two calls on the same instance must not give the same token.
            Assert.NotEqual(token, captcha.CreateCaptchaToken());
        }

        [Fact]
        public void GoogleResponseLoadReadsSiteverifyBodyAndReportsInvalidJson()
        {
            // The body uses the hyphenated key error-codes, which must land in error_codes.
            GoogleResponse response = GoogleResponse.Load("{\"success\": true, \"challenge_ts\": \"2026-12-11T05:00:00Z\", \"hostname\": \"localhost\", \"error-codes\": [\"none\"]}");
            Assert.True(response.success);
            Assert.Equal("2026-12-11T05:00:00Z", response.challenge_ts);
            Assert.Equal("localhost", response.hostname);
            Assert.Equal(new[] { "none" }, response.error_codes);

            // A body that is not JSON must not throw: Load returns success false and a single
            // error code starting with Invalid Json.
            GoogleResponse broken = GoogleResponse.Load("<html>not json</html>");
            Assert.False(broken.success);
            Assert.StartsWith("Invalid Json:", Assert.Single(broken.error_codes));
        }

        [Fact]
        public void SemanticLoggerWritesToAnEnabledListener()
        {
            using (var listener = new Listener())
            {
                listener.EnableEvents(CaptchaSemanticLogger.Local, EventLevel.Verbose);
                CaptchaSemanticLogger.Local.MethodError("m", "e");
                // Event id 3 is taken as the event MethodError writes; its payload must hold the
                // two arguments in call order.
                EventWrittenEventArgs written = Assert.Single(listener.Events, e => e.EventId == 3);
                Assert.Equal(new object[] { "m", "e" }, written.Payload.ToArray());
            }
        }

        [Fact]
        public void GoogleCaptchaRejectsEmptyOrBlankToken()
        {
            var captcha = new GoogleCaptcha("key", "http://127.0.0.1:1/never-called");
            Assert.False(captcha.Validate(""));
            Assert.False(captcha.Validate("   "));
        }

        [Fact]
        public void AddToDataSetPutsTheValueInItsOwnColumnOfTheQueryResults()
        {
            using (var connection = new RALREREXSqlConnection("Data Source=127.0.0.1"))
            {
                var parameters = new List<SqlParameter> { connection.MakeInputParameter("@token", SqlDbType.VarChar, 50, "abc"), connection.MakeOutputParameter("SP_MSG_TXT", SqlDbType.VarChar, 80) };
                var data = new DataSet();
                DataTable results = data.Tables.Add("SP_QUERY_RESULTS");
                results.Columns.Add("name");
                results.Rows.Add("first");
                // AddToDataSet returns the DataSet it was given, adds no table when
                // SP_QUERY_RESULTS already exists, and appends abc, the first parameter's value,
                // as a new column of row 0.
                Assert.Same(data, connection.AddToDataSet(data, parameters, 1));
                Assert.Single(data.Tables);
                Assert.Equal(new object[] { "first", "abc" }, results.Rows[0].ItemArray);

                // Given an empty DataSet, it creates SP_QUERY_RESULTS with one row holding only
                // that value.
                DataSet empty = connection.AddToDataSet(new DataSet(), parameters, 1);
                Assert.Equal(new object[] { "abc" }, empty.Tables["SP_QUERY_RESULTS"].Rows[0].ItemArray);
            }
        }
    }
}
