/*
 * Tests the pedigree inbreeding calculations against hand-worked coefficients and checks which
 * inputs they refuse. A helper turns a short text spec into PedigreeDog records. The shared Family
 * pedigree feeds most of the mating, single-dog and whole-pedigree cases. Other cases cover id
 * trimming, case-insensitive matching, unknown-parent markers, the order in which dogs are listed,
 * and malformed pedigrees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using COI;
using Xunit;

public class InbreedingTests
{
    // "id:father:mother" separated by spaces; a missing part is an unknown parent.
    private static List<PedigreeDog> Pedigree(string spec) =>
        spec.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(dog => dog.Split(':'))
            .Select(p => new PedigreeDog
            {
                Id = p[0],
                FatherId = p.Length > 1 ? p[1] : null,
                MotherId = p.Length > 2 ? p[2] : null
            })
            .ToList();

    // S, D, F: unrelated founders. B and G: full siblings. X = B x G, inbred 0.25. Z = X x F.
    private const string Family = "S D F B:S:D G:S:D X:B:G Z:X:F";

    [Fact]
    public void Job1_MatingOfFullSiblingsFromArrays()
    {
        // Parents 0 and -3 are unknown: dogs 1 and 2 are founders, 3 and 4 their offspring.
        int[] dogs = { 1, 2, 3, 4 };
        int[] fathers = { 0, -3, 1, 1 };
        int[] mothers = { 0, 0, 2, 2 };

        // Dogs 3 and 4 share both parents, so their kinship is 0.5 * (0.5 + 0.5) = 0.5, and the
        // offspring's COI is half of that, 0.25.
        Assert.Equal(0.25, COIWrapper.CalculateMatingCoiFromArrays(dogs, fathers, mothers, 3, 4));
    }

    [Fact]
    public void Job1_RefusesNullAndUnequalArrays()
    {
        int[] two = { 1, 2 };
        Assert.Throws<ArgumentNullException>(() => COIWrapper.CalculateMatingCoiFromArrays(null, two, two, 1, 2));
        Assert.Throws<ArgumentNullException>(() => COIWrapper.CalculateMatingCoiFromArrays(two, null, two, 1, 2));
        Assert.Throws<ArgumentNullException>(() => COIWrapper.CalculateMatingCoiFromArrays(two, two, null, 1, 2));
        // A mother array of length 1 against lengths of 2 is a plain ArgumentException, not a null
        // error.
        Assert.Throws<ArgumentException>(() => COIWrapper.CalculateMatingCoiFromArrays(two, two, new[] { 0 }, 1, 2));
    }

    [Fact]
    public void Job2_MatingOfInbredDogWithItsDaughter()
    {
        // A[X,Z] = 0.5 * (A[X,X] + A[F,X]) = 0.5 * 1.25 = 0.625, so the mating COI is 0.3125.
        CoiResult result = InbreedingCalculator.CalculateMatingCoi(Pedigree(Family), "X", "Z");

        Assert.Equal(0.3125, result.Coefficient);
        // Percentage is the coefficient times 100, so 0.3125 becomes 31.25.
        Assert.Equal(31.25, result.Percentage);
    }

    [Fact]
    public void Job3_DogWhoseParentsAreFullSiblings()
    {
        // X's parents B and G share both parents, giving a kinship of 0.5 and a COI of 0.25 for X.
        Assert.Equal(0.25, InbreedingCalculator.CalculateDogCoi(Pedigree(Family), "X").Coefficient);
    }

    [Fact]
    public void Job4_EveryDogLookedUpIgnoringCase()
    {
        Dictionary<string, double> all = InbreedingCalculator.CalculateAllCoi(Pedigree(Family));

        Assert.Equal(7, all.Count);
        // Family ids are upper case, so this lowercase lookup passes only if the returned
        // dictionary ignores case.
        Assert.Equal(0.25, all["x"]);
        // Z's dam F is unrelated to X, so Z is not inbred even though its sire is.
        Assert.Equal(0.0, all["z"]);
    }

    [Theory]
    [InlineData(null, "G")]
    [InlineData("B", null)]
    [InlineData("Q", "G")]
    [InlineData("B", "Q")]
    public void Job2_RefusesBlankOrUnknownMate(string father, string mother)
    {
        // Assert.Throws matches the exact type, so a null mate must raise a plain
        // ArgumentException rather than an ArgumentNullException. "Q" is not in the pedigree.
        Assert.Throws<ArgumentException>(() => InbreedingCalculator.CalculateMatingCoi(Pedigree(Family), father, mother));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("Q")]
    public void Job3_RefusesBlankOrUnknownDog(string dog)
    {
        Assert.Throws<ArgumentException>(() => InbreedingCalculator.CalculateDogCoi(Pedigree(Family), dog));
    }

    [Fact]
    public void IdsAreTrimmedAndIgnoreCase()
    {
        List<PedigreeDog> pedigree = Pedigree("s d b:S:D g:S:D");
        // Padding on X's own id and on its parent ids must not stop X from being matched to b and
        // g.
        pedigree.Add(new PedigreeDog { Id = " X ", FatherId = " B", MotherId = "G " });

        Assert.Equal(0.25, InbreedingCalculator.CalculateMatingCoi(pedigree, "B", "G").Coefficient);
        Assert.Equal(0.25, InbreedingCalculator.CalculateAllCoi(pedigree)["X"]);
    }

    [Theory]
    [InlineData("0")]
    [InlineData("-1")]
    [InlineData("  ")]
    public void ZeroMinusOneAndBlankParentsAreUnknown(string unknown)
    {
        List<PedigreeDog> pedigree = Pedigree(Family);
        // With one parent unknown, Y cannot be inbred, because no shared ancestor can link its
        // sire and dam.
        pedigree.Add(new PedigreeDog { Id = "Y", FatherId = "X", MotherId = unknown });

        Assert.Equal(0.0, InbreedingCalculator.CalculateDogCoi(pedigree, "Y").Coefficient);
    }

    [Fact]
    public void OffspringMayBeListedBeforeParents()
    {
        List<PedigreeDog> pedigree = Pedigree(Family);
        // After the reverse, Z comes first, ahead of every ancestor it depends on.
        pedigree.Reverse();

        Assert.Equal(0.3125, InbreedingCalculator.CalculateMatingCoi(pedigree, "X", "Z").Coefficient);
    }

    /// <summary>
    /// In the helper an empty part between colons becomes an empty string, so "S::s" has a blank
    /// father and the mother "s".
    /// </summary>
    [Theory]
    [InlineData("")]                // empty
    [InlineData("S 0")]             // "0" is no valid id
    [InlineData("S s")]             // same id twice, ignoring case
    [InlineData("S:S")]             // own father
    [InlineData("S::s")]            // own mother
    [InlineData("S B:S:s")]         // one dog as father and mother
    [InlineData("S B:S:D")]         // mother not in the pedigree
    [InlineData("D B:S:D")]         // father not in the pedigree
    [InlineData("A:B B:A")]         // cycle of descent
    public void RefusesInvalidPedigree(string spec)
    {
        Assert.Throws<ArgumentException>(() => InbreedingCalculator.CalculateAllCoi(Pedigree(spec)));
    }

    [Fact]
    public void RefusesNullPedigreeOrNullDog()
    {
        Assert.Throws<ArgumentNullException>(() => InbreedingCalculator.CalculateAllCoi(null));
        // A list that holds a null dog must raise exactly ArgumentException, whereas a null list
        // above raises ArgumentNullException.
        Assert.Throws<ArgumentException>(() => InbreedingCalculator.CalculateAllCoi(new PedigreeDog[] { null }));
    }
}
