using System;

// A caller holding its pedigree as three parallel arrays: dog ids, father ids, mother ids.
// A parent id of 0 means unknown.
int[] dogIds = { 1, 2, 3, 4, 5 };
int[] fatherIds = { 0, 0, 1, 1, 3 };
int[] motherIds = { 0, 0, 2, 2, 0 };

// Dog 5 (son of 3, dam unknown) mated with dog 4, full sister of his sire.
double coi = COIWrapper.CalculateMatingCoiFromArrays(dogIds, fatherIds, motherIds, 5, 4);
Console.WriteLine($"COI of mating 5 x 4: {coi} ({coi * 100.0}%)");
