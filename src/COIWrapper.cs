/*
 * Computes a coefficient of inbreeding for a proposed mating, for a single dog or for every dog,
 * from a pedigree given as parallel integer arrays or as PedigreeDog records. The integer wrapper
 * turns the arrays into records, and each public calculator entry builds a relationship matrix
 * from scratch. The build trims and nulls IDs, validates them, sorts parents ahead of children,
 * then fills a symmetric matrix row by row. A mating result is half the sire–dam entry, and an
 * individual result is the diagonal entry minus one. A static constructor chain installs an
 * assembly resolver before the wrapper's first use.
 */
using COI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

/// <summary>
/// Holds the assembly-resolve hook; the hook is registered once, by the static constructor, on
/// first access to the class.
/// </summary>
public static class DependencyLoader
{
    static DependencyLoader()
    {
        // The runtime raises this only after its normal probing fails, so the lookup first checks
        // the application base directory and then its "data" subfolder.
        AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // AssemblyName strips version, culture and key from the requested full name, leaving
            // the simple name used as the file name.
            string assemblyName = new AssemblyName(args.Name).Name + ".dll";

            string rootPath = Path.Combine(baseDir, assemblyName);
            if (File.Exists(rootPath)) return Assembly.LoadFrom(rootPath);

            string dllPath = Path.Combine(Path.Combine(baseDir, "data"), assemblyName);
            if (File.Exists(dllPath)) return Assembly.LoadFrom(dllPath);

            // Returning null leaves the load failure to the runtime.
            return null;
        };
    }

    /// <summary>
    /// Has an empty body: calling it only forces the static constructor above to run.
    /// </summary>
    public static void Init() { }
}


public class COIWrapper
{
    /// <summary>
    /// Runs before any COIWrapper member, so the resolver is registered before the calculator is
    /// reached through this class.
    /// </summary>
    static COIWrapper()
    {
        DependencyLoader.Init();
    }

    /// <summary>
    /// Entry i of the three arrays describes one dog. A parent value of zero or below means the
    /// parent is unknown. The mating pair's IDs must appear in dogIds, or the calculator throws.
    /// </summary>
    public static double CalculateMatingCoiFromArrays(
        int[] dogIds,
        int[] fatherIds,
        int[] motherIds,
        int matingFatherId,
        int matingMotherId)
    {
        if (dogIds == null) throw new ArgumentNullException(nameof(dogIds));
        if (fatherIds == null) throw new ArgumentNullException(nameof(fatherIds));
        if (motherIds == null) throw new ArgumentNullException(nameof(motherIds));

        // Controllo lunghezza: i 3 array devono avere stessa dimensione
        if (dogIds.Length != fatherIds.Length ||
            dogIds.Length != motherIds.Length)
        {
            throw new ArgumentException(
                "I tre array devono avere la stessa lunghezza.");
        }

        // Capacity is preset because the pedigree holds exactly one record per array entry.
        var pedigree = new List<PedigreeDog>(dogIds.Length);

        for (int i = 0; i < dogIds.Length; i++)
        {
            // IDs become decimal strings, so 12 and "12" match when parents are looked up.
            // Example: fatherIds[i] = -5 gives FatherId null, which makes the dog a founder on
            // that side.
            pedigree.Add(new PedigreeDog
            {
                Id = dogIds[i].ToString(),
                FatherId = fatherIds[i] <= 0 ? null : fatherIds[i].ToString(),
                MotherId = motherIds[i] <= 0 ? null : motherIds[i].ToString()
            });
        }

        // A bad pedigree surfaces here as an ArgumentException from the calculator, such as a
        // missing parent, a duplicate ID or a cycle.
        CoiResult result = InbreedingCalculator.CalculateMatingCoi(
            pedigree,
            matingFatherId.ToString(),
            matingMotherId.ToString());

        return result.Coefficient;
    }
    ~COIWrapper()
    {
    }
}

namespace COI
{
    /// <summary>
    /// IDs are compared ignoring case after trimming; blank, "0" and "-1" all read as unknown.
    /// </summary>
    public sealed class PedigreeDog
    {
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// Id del padre. Usare null se genitore sconosciuto, "0" o "-1".
        /// </summary>
        public string FatherId { get; set; }

        /// <summary>
        /// Id della madre. Usare null se genitrice sconosciuta, "0" o "-1".
        /// </summary>
        public string MotherId { get; set; }
    }

    public sealed class CoiResult
    {
        public double Coefficient { get; set; }

        /// <summary>
        /// Example: a Coefficient of 0.25 gives 25.0.
        /// </summary>
        public double Percentage => Coefficient * 100.0;
    }

    /// <summary>
    /// Calcolo del coefficiente di endogamia basato su relazioni additive.
    ///
    /// Implementa la matrice di relazione tra cani presenti nel pedigree:
    /// A[i, i] = 1 + 0.5 * A[padre, madre]
    /// A[i, j] = 0.5 * A[padre_i, j] + 0.5 * A[madre_i, j]
    ///
    /// Il coefficiente di endogamia dell'accoppiamento proposto è:
    /// 0.5 * A[padre, madre]
    ///
    /// Punto matematicamente critico:
    /// il pedigree deve contenere ogni antenato utilizzato come genitore.
    /// I fondatori devono comunque essere presenti nel pedigree,
    /// con propri padre/madre null se non noti.
    /// </summary>
    public static class InbreedingCalculator
    {
        /// <summary>
        /// Marks depth-first sort progress; meeting Visiting again means the current path has
        /// looped back into a cycle.
        /// </summary>
        private enum VisitState
        {
            NotVisited = 0,
            Visiting = 1,
            Visited = 2
        }

        /// <summary>
        /// Bundles the topological order with the matching index map; Values rows and columns
        /// follow the OrderedDogs order.
        /// </summary>
        private sealed class RelationshipMatrix
        {
            public List<PedigreeDog> OrderedDogs { get; set; } = new List<PedigreeDog>();
            public Dictionary<string, int> IndexById { get; set; } = new Dictionary<string, int>();
            public double[,] Values { get; set; } = new double[0, 0];
        }

        /// <summary>
        /// Both parents must be dogs in the pedigree, because their own matrix row is needed, not
        /// just their ancestors.
        /// </summary>
        public static CoiResult CalculateMatingCoi(
            IEnumerable<PedigreeDog> pedigree,
            string fatherId,
            string motherId)
        {
            if (string.IsNullOrWhiteSpace(fatherId))
            {
                throw new ArgumentException("L'ID del padre non può essere vuoto.", nameof(fatherId));
            }

            if (string.IsNullOrWhiteSpace(motherId))
            {
                throw new ArgumentException("L'ID della madre non può essere vuoto.", nameof(motherId));
            }

            // Every call rebuilds the whole n×n matrix, so cost grows with the square of the
            // pedigree size.
            RelationshipMatrix matrix = BuildRelationshipMatrix(pedigree);

            if (!matrix.IndexById.TryGetValue(fatherId, out int fatherIndex))
            {
                throw new ArgumentException(
                    $"Il padre '{fatherId}' non è presente nel pedigree.",
                    nameof(fatherId));
            }

            if (!matrix.IndexById.TryGetValue(motherId, out int motherIndex))
            {
                throw new ArgumentException(
                    $"La madre '{motherId}' non è presente nel pedigree.",
                    nameof(motherId));
            }

            // Half the sire–dam relationship is the future offspring's inbreeding. Example:
            // unrelated founders F and M, full siblings S1 and S2: A[S1,F] = 0.5, A[S2,S1] =
            // 0.5·0.5 + 0.5·0.5 = 0.5, giving 0.25.
            double rawCoi = matrix.Values[fatherIndex, motherIndex] / 2.0;

            return new CoiResult
            {
                Coefficient = Normalize(rawCoi)
            };
        }

        /// <summary>
        /// Calcola il COI di un singolo soggetto già presente nel pedigree.
        /// </summary>
        public static CoiResult CalculateDogCoi(
            IEnumerable<PedigreeDog> pedigree,
            string dogId)
        {
            if (string.IsNullOrWhiteSpace(dogId))
            {
                throw new ArgumentException("L'ID del cane non può essere vuoto.", nameof(dogId));
            }

            RelationshipMatrix matrix = BuildRelationshipMatrix(pedigree);

            if (!matrix.IndexById.TryGetValue(dogId, out int index))
            {
                throw new ArgumentException(
                    $"Il cane '{dogId}' non è presente nel pedigree.",
                    nameof(dogId));
            }

            /*
             * Formula del coefficiente individuale:
             * COI_i = A[i, i] - 1
             */
            double rawCoi = matrix.Values[index, index] - 1.0;

            // A[i,i] − 1 equals 0.5·A[father, mother], so a founder or a dog with one unknown
            // parent gets zero.
            return new CoiResult
            {
                Coefficient = Normalize(rawCoi)
            };
        }

        /// <summary>
        /// Calcola il COI di tutti i soggetti presenti nel pedigree.
        /// La chiave è l'ID originale del cane.
        /// </summary>
        public static Dictionary<string, double> CalculateAllCoi(
            IEnumerable<PedigreeDog> pedigree)
        {
            RelationshipMatrix matrix = BuildRelationshipMatrix(pedigree);
            // Keys are the trimmed IDs; keys that differ only in case cannot both occur, since
            // validation rejects them as duplicates.
            var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < matrix.OrderedDogs.Count; i++)
            {
                double rawCoi = matrix.Values[i, i] - 1.0;
                result[matrix.OrderedDogs[i].Id] = Normalize(rawCoi);
            }

            return result;
        }

        /// <summary>
        /// The steps must run in this order: the dictionary needs the unique IDs checked first, the
        /// sort needs every parent present, and the fill needs parents ordered first.
        /// </summary>
        private static RelationshipMatrix BuildRelationshipMatrix(IEnumerable<PedigreeDog> pedigree)
        {
            if (pedigree == null)
            {
                throw new ArgumentNullException(nameof(pedigree));
            }

            // Works on copies, so normalizing IDs never changes the caller's objects.
            List<PedigreeDog> rawDogs =
                pedigree
                    .Select(CloneAndNormalize)
                    .ToList();

            if (rawDogs.Count == 0)
            {
                throw new ArgumentException(
                    "Il pedigree non contiene cani.",
                    nameof(pedigree));
            }

            ValidateDogs(rawDogs);

            // Uses the same case-insensitive comparer as ValidateDogs, so the duplicates that
            // check rejects are exactly the keys that would clash here.
            Dictionary<string, PedigreeDog> dogsById =
                rawDogs.ToDictionary(
                    dog => dog.Id,
                    dog => dog,
                    StringComparer.OrdinalIgnoreCase);

            ValidateParentReferences(dogsById);

            // Each parent lands before its children, so parent rows are complete when a child's
            // row is filled.
            List<PedigreeDog> orderedDogs = TopologicalSort(dogsById);

            var indexById = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < orderedDogs.Count; i++)
            {
                indexById.Add(orderedDogs[i].Id, i);
            }

            int n = orderedDogs.Count;
            var values = new double[n, n];

            // Row by row, each dog takes half its sire's and half its dam's relationship to each
            // earlier dog; an unknown parent contributes zero.
            for (int dogIndex = 0; dogIndex < n; dogIndex++)
            {
                PedigreeDog dog = orderedDogs[dogIndex];

                int fatherIndex = GetIndexOrUnknown(dog.FatherId, indexById);
                int motherIndex = GetIndexOrUnknown(dog.MotherId, indexById);

                // Only earlier columns are computed. Parent entries for them already exist,
                // because a parent's index and otherIndex are both below dogIndex.
                for (int otherIndex = 0; otherIndex < dogIndex; otherIndex++)
                {
                    double fatherRelationship =
                        fatherIndex >= 0
                            ? values[fatherIndex, otherIndex]
                            : 0.0;

                    double motherRelationship =
                        motherIndex >= 0
                            ? values[motherIndex, otherIndex]
                            : 0.0;

                    double relationship =
                        0.5 * fatherRelationship +
                        0.5 * motherRelationship;

                    // The mirrored write is required: a later child may read values[parent, other]
                    // with parent > other or parent < other, and only symmetry covers both.
                    values[dogIndex, otherIndex] = relationship;
                    values[otherIndex, dogIndex] = relationship;
                }

                // Self-relationship is one plus half the parents' relationship; with either parent
                // unknown it stays exactly 1.
                if (fatherIndex >= 0 && motherIndex >= 0)
                {
                    values[dogIndex, dogIndex] =
                        1.0 + 0.5 * values[fatherIndex, motherIndex];
                }
                else
                {
                    values[dogIndex, dogIndex] = 1.0;
                }
            }

            return new RelationshipMatrix
            {
                OrderedDogs = orderedDogs,
                IndexById = indexById,
                Values = values
            };
        }

        /// <summary>
        /// Each null element is rejected here because the later steps dereference every record.
        /// </summary>
        private static PedigreeDog CloneAndNormalize(PedigreeDog dog)
        {
            if (dog == null)
            {
                throw new ArgumentException("Il pedigree contiene un elemento nullo.");
            }

            return new PedigreeDog
            {
                Id = NormalizeId(dog.Id) ?? string.Empty,
                FatherId = NormalizeId(dog.FatherId),
                MotherId = NormalizeId(dog.MotherId)
            };
        }

        private static string NormalizeId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            string trimmed = value.Trim();

            // Only these exact strings are treated as unknown; other negative strings such as "-2"
            // remain real IDs.
            if (trimmed == "0" || trimmed == "-1")
            {
                return null;
            }

            return trimmed;
        }

        /// <summary>
        /// Checks each record on its own: a valid ID, a unique ID, the dog not its own parent, and
        /// sire and dam not the same dog.
        /// </summary>
        private static void ValidateDogs(IEnumerable<PedigreeDog> dogs)
        {
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (PedigreeDog dog in dogs)
            {
                if (string.IsNullOrWhiteSpace(dog.Id))
                {
                    throw new ArgumentException("Ogni cane deve possedere un ID valido.");
                }

                // HashSet.Add returns false on a repeat, so "ab" and "AB" count as a duplicate.
                if (!ids.Add(dog.Id))
                {
                    throw new ArgumentException(
                        $"L'ID '{dog.Id}' compare più di una volta.");
                }

                if (IdsEqual(dog.Id, dog.FatherId))
                {
                    throw new ArgumentException(
                        $"Il cane '{dog.Id}' non può essere padre di sé stesso.");
                }

                if (IdsEqual(dog.Id, dog.MotherId))
                {
                    throw new ArgumentException(
                        $"Il cane '{dog.Id}' non può essere madre di sé stesso.");
                }

                if (dog.FatherId != null &&
                    dog.MotherId != null &&
                    IdsEqual(dog.FatherId, dog.MotherId))
                {
                    throw new ArgumentException(
                        $"Il cane '{dog.Id}' ha lo stesso soggetto indicato come padre e madre.");
                }
            }
        }

        /// <summary>
        /// Requires every named parent to be a record of its own; a founder must appear with null
        /// parents.
        /// </summary>
        private static void ValidateParentReferences(
            IReadOnlyDictionary<string, PedigreeDog> dogsById)
        {
            foreach (PedigreeDog dog in dogsById.Values)
            {
                if (dog.FatherId != null && !dogsById.ContainsKey(dog.FatherId))
                {
                    throw new ArgumentException(
                        $"Il padre '{dog.FatherId}' del cane '{dog.Id}' non è presente nel pedigree. " +
                        "Inserirlo come fondatore oppure impostare il padre come sconosciuto.");
                }

                if (dog.MotherId != null && !dogsById.ContainsKey(dog.MotherId))
                {
                    throw new ArgumentException(
                        $"La madre '{dog.MotherId}' del cane '{dog.Id}' non è presente nel pedigree. " +
                        "Inserirla come fondatrice oppure impostare la madre come sconosciuta.");
                }
            }
        }

        /// <summary>
        /// Uses a depth-first post-order, so a dog is added only after both its parents.
        /// </summary>
        private static List<PedigreeDog> TopologicalSort(
            IReadOnlyDictionary<string, PedigreeDog> dogsById)
        {
            var result = new List<PedigreeDog>(dogsById.Count);
            var state = new Dictionary<string, VisitState>(StringComparer.OrdinalIgnoreCase);

            foreach (string id in dogsById.Keys)
            {
                state[id] = VisitState.NotVisited;
            }

            // Each dog is tried once, so dogs unreachable from any other still get placed.
            foreach (PedigreeDog dog in dogsById.Values)
            {
                VisitDog(dog.Id, dogsById, state, result);
            }

            return result;
        }

        private static void VisitDog(
            string id,
            IReadOnlyDictionary<string, PedigreeDog> dogsById,
            IDictionary<string, VisitState> state,
            ICollection<PedigreeDog> result)
        {
            VisitState currentState = state[id];

            if (currentState == VisitState.Visited)
            {
                return;
            }

            // Reaching a dog still marked Visiting means a descendant names it as an ancestor.
            if (currentState == VisitState.Visiting)
            {
                throw new ArgumentException(
                    $"Il pedigree contiene un ciclo genealogico che coinvolge il cane '{id}'.");
            }

            state[id] = VisitState.Visiting;

            PedigreeDog dog = dogsById[id];

            if (dog.FatherId != null)
            {
                VisitDog(dog.FatherId, dogsById, state, result);
            }

            if (dog.MotherId != null)
            {
                VisitDog(dog.MotherId, dogsById, state, result);
            }

            state[id] = VisitState.Visited;
            // Adding after both parent visits produces the post-order.
            result.Add(dog);
        }

        private static int GetIndexOrUnknown(
            string id,
            IReadOnlyDictionary<string, int> indexById)
        {
            if (id == null)
            {
                return -1;
            }

            // Cannot miss, because ValidateParentReferences has already confirmed every non-null
            // parent ID.
            return indexById[id];
        }

        private static bool IdsEqual(string first, string second)
        {
            return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only results just outside 0 or 1, within about 1e-12, are snapped to the bound; values
        /// further out are returned unchanged.
        /// </summary>
        private static double Normalize(double value)
        {
            // Pulizia numerica dei residui floating-point.
            if (value < 0.0 && value > -1e-12)
            {
                return 0.0;
            }

            if (value > 1.0 && value < 1.000000000001)
            {
                return 1.0;
            }

            return value;
        }
    }
}
