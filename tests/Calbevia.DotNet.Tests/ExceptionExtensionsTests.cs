/*
 * Checks that FlattenMessage walks inner exceptions depth first, including every inner exception
 * of an AggregateException, and joins their messages with single spaces. The aggregate's own
 * message is not part of the expected text.
 */
using System;

using Calbevia.DotNet.Extensions;

using Xunit;

namespace Calbevia.DotNet.Tests
{
    public class ExceptionExtensionsTests
    {
        [Fact]
        public void FlattenMessage_JoinsNestedAndAggregatedMessagesInOneLine()
        {
            var ex = new InvalidOperationException("Validation failed.",
                new AggregateException(
                    new ArgumentException("Bad value.", new Exception("Server said no.")),
                    new TimeoutException("Timed out.")));

            Assert.Equal("Validation failed. Bad value. Server said no. Timed out.", ex.FlattenMessage());
        }
    }
}
