/*
 * Checks PathCriteria.CreateCriteria, which builds an IPathCriteria from a single XML element. A
 * directory element matches one path. A pattern element gives a file-name regex by default, or a
 * case-insensitive wildcard when its type is wildcard. Any other element or type is refused. The
 * tests also check that a criterion's XmlRepresentetion parses back into an equal one, and which
 * criteria count as simple file criteria.
 */
using System;
using System.Xml;
using Xunit;

namespace psadumpagent.Tests
{
    public class PathCriteriaTests
    {
        static IPathCriteria Create(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return PathCriteria.CreateCriteria(doc.DocumentElement);
        }

        [Fact]
        public void DirectoryMatchesIgnoringCaseAndOneTrailingSeparator()
        {
            // The stored trailing separator is optional in the path, and either slash kind is
            // accepted in any case, but two separators or a parent directory don't match.
            IPathCriteria criteria = Create(@"<directory>C:\Data\Web\</directory>");
            Assert.True(criteria.IsMatch(@"c:\data\web"));
            Assert.True(criteria.IsMatch(@"C:\DATA\WEB/"));
            Assert.False(criteria.IsMatch(@"c:\data\web\\"));
            Assert.False(criteria.IsMatch(@"c:\data"));
        }

        [Fact]
        public void PatternWithoutTypeIsACaseSensitiveRegex()
        {
            // Without a type, the text is used as a regex as written: case counts, and the escaped
            // dot rejects "access12xlog".
            IPathCriteria criteria = Create(@"<pattern>^access\d+\.log$</pattern>");
            Assert.IsType<FileNameRegexCriteria>(criteria);
            Assert.True(criteria.IsMatch("access12.log"));
            Assert.False(criteria.IsMatch("ACCESS12.LOG"));
            Assert.False(criteria.IsMatch("access12xlog"));
        }

        [Fact]
        public void WildcardPatternTurnsStarAndQuestionMarkIntoACaseInsensitiveRegex()
        {
            // '*' stands for any run and '?' for one character, matched against the whole name in
            // any case, so "error.log.bak" fails.
            IPathCriteria criteria = Create(@"<pattern type=""wildcard"">*.L?G</pattern>");
            Assert.True(criteria.IsMatch("error.log"));
            Assert.True(criteria.IsMatch("ERROR.LAG"));
            Assert.False(criteria.IsMatch("error.txt"));
            Assert.False(criteria.IsMatch("error.log.bak"));
        }

        [Fact]
        public void UnknownTypeOrElementIsRefused()
        {
            // An unknown pattern type throws ApplicationException, while an unknown element or a
            // blank directory throws ArgumentException.
            Assert.Throws<ApplicationException>(() => Create(@"<pattern type=""glob"">*.log</pattern>"));
            Assert.Throws<ArgumentException>(() => Create(@"<file>a.log</file>"));
            Assert.Throws<ArgumentException>(() => Create(@"<directory>   </directory>"));
        }

        [Theory]
        [InlineData(@"<directory>C:\Inetpub\</directory>")]
        [InlineData(@"<pattern type=""regex"">^a.*b$</pattern>")]
        [InlineData(@"<pattern type=""wildcard"">*.bak</pattern>")]
        public void XmlRepresentationGivesBackAnEqualCriterion(string xml)
        {
            IPathCriteria criteria = Create(xml);
            // The XML a criterion gives back must rebuild the same type, text and description.
            IPathCriteria copy = Create(criteria.XmlRepresentetion);
            Assert.Equal(criteria.GetType(), copy.GetType());
            Assert.Equal(criteria.StringRepresentation, copy.StringRepresentation);
            Assert.Equal(criteria.Description, copy.Description);
        }

        [Fact]
        public void OnlyWildcardsAreSimpleFileCriteria()
        {
            Assert.True(PathCriteria.IsSympleFileCreteria(Create(@"<pattern type=""wildcard"">*.bak</pattern>")));
            Assert.False(PathCriteria.IsSympleFileCreteria(Create(@"<pattern>\.bak$</pattern>")));
            // A directory criterion is refused with ArgumentException rather than answered with
            // false.
            Assert.Throws<ArgumentException>(() => PathCriteria.IsSympleFileCreteria(Create(@"<directory>C:\</directory>")));
        }
    }
}
