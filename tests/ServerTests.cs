using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Xunit;

namespace EVLALIN.Common.Captcha
{
    public class ServerTests
    {
        [Fact]
        public void GoogleCaptchaAcceptsASolvedResponseOnce()
        {
            var captcha = new GoogleCaptcha(StandIns.Secret, StandIns.SiteverifyUrl);
            string response = StandIns.Solve();
            Assert.True(captcha.Validate(response));
            Assert.False(captcha.Validate(response));
        }

        [Fact]
        public void GoogleCaptchaRejectsWrongKeyAndUnissuedResponse()
        {
            Assert.False(new GoogleCaptcha("wrong-key", StandIns.SiteverifyUrl).Validate(StandIns.Solve()));
            Assert.False(new GoogleCaptcha(StandIns.Secret, StandIns.SiteverifyUrl).Validate("never-issued"));
        }
        [Fact]
        public void TokenCaptchaValidatesARegisteredTokenOnly()
        {
            var captcha = new TokenCaptcha(StandIns.ConnectionString);
            string token = captcha.CreateCaptchaToken();
            captcha.RegisterCaptchaToken(token);
            Assert.True(captcha.Validate(token));
            // A created but unregistered token fails, so validation depends on the database, not
            // on the token's format.
            Assert.False(captcha.Validate(captcha.CreateCaptchaToken()));
        }

        [Fact]
        public void TokenCaptchaRejectsATokenPastItsSession()
        {
            var captcha = new TokenCaptcha(StandIns.ConnectionString);
            string token = captcha.CreateCaptchaToken();
            // One date lies an hour ahead and the other a minute back; the token must fail, so the
            // past second date alone rejects it.
            captcha.RegisterCaptchaToken(token, DateTime.UtcNow.AddHours(1), DateTime.UtcNow.AddMinutes(-1));
            Assert.False(captcha.Validate(token));
        }

        [Fact]
        public void RegisteringATokenTwiceRaisesTheDatabaseMessage()
        {
            var captcha = new TokenCaptcha(StandIns.ConnectionString);
            string token = captcha.CreateCaptchaToken();
            captcha.RegisterCaptchaToken(token);
            Exception error = Assert.Throws<Exception>(() => captcha.RegisterCaptchaToken(token));
            // The database's duplicate message reaches the caller as a plain Exception naming
            // SP_MSG_TXT and ending in a semicolon and space.
            Assert.Equal("Database Error - SP_MSG_TXT: Token already registered.; ", error.Message);
        }

        [Fact]
        public void GoogleCaptchaHandsOutATokenThatTokenCaptchaValidates()
        {
            var captcha = new GoogleCaptcha(StandIns.Secret, StandIns.SiteverifyUrl, StandIns.ConnectionString, "dbo");
            string newToken;
            Assert.True(captcha.Validate(StandIns.Solve(), out newToken));
            Assert.Equal(50, newToken.Length);
            // A separate TokenCaptcha accepts the token, so it is stored in the database, not in
            // the GoogleCaptcha instance.
            Assert.True(new TokenCaptcha(StandIns.ConnectionString).Validate(newToken));

            Assert.False(captcha.Validate("never-issued", out newToken));
            // On failure the out value is an empty string, not null.
            Assert.Equal("", newToken);
        }

        [Fact]
        public void GetDataSetClosesTheConnectionForTheNextCallOnTheSameInstance()
        {
            using (var connection = new RALREREXSqlConnection("dbo", StandIns.ConnectionString))
            {
                // A factory, because a SqlParameter can belong to only one parameter collection at
                // a time, so each call needs new objects.
                Func<List<SqlParameter>> validateParameters = () => new List<SqlParameter>
                {
                    connection.MakeInputParameter("@token", SqlDbType.VarChar, 50, "never-registered"),
                    connection.MakeOutputParameter("@isValid", SqlDbType.Bit)
                };
                // Both overloads, by procedure name and by a command from MakeCommand, must pass
                // the database error through for an unknown procedure.
                Assert.ThrowsAny<System.Data.Common.DbException>(() => connection.GetDataSet(new List<SqlParameter>(), "NoSuchProcedure", new Hashtable()));
                Assert.ThrowsAny<System.Data.Common.DbException>(() => connection.GetDataSet(connection.MakeCommand(new List<SqlParameter>(), "NoSuchProcedure")));
                connection.GetDataSet(validateParameters(), "ValidateCaptchaToken", new Hashtable());
                // Mapping 0 to @isValid puts that output parameter into table SP_OUT_PARAMETERS,
                // where the bit comes back as the text False.
                DataSet data = connection.GetDataSet(validateParameters(), "ValidateCaptchaToken", new Hashtable { { 0, "@isValid" } });
                Assert.Equal("False", data.Tables["SP_OUT_PARAMETERS"].Rows[0]["@isValid"]);
            }
        }
    }
}
