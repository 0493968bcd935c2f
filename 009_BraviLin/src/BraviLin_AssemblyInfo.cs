using System;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;

// Information générale sur un assembly est contrôlée par le jeu d'attributs suivant.
// Changez les valeurs de ces attributs pour modifier les informations associées à un assembly

// Vérifiez les valeurs des attributs de l'assembly
[assembly: AssemblyTitle("braviLin")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyCompany("brareVex")]
[assembly: AssemblyProduct("braviLin")]
[assembly: AssemblyCopyright("Copyright © brareVex 2012-2025")]
[assembly: AssemblyTrademark("")]

// L'affectation de la valeur False à ComVisible rend les types invisibles dans cet assemblage
// aux composants COM.  Si vous devez accéder à un type de cette assemblée à partir de COM,
// affectez la valeur True à l'attribut ComVisible sur ce type.
[assembly: ComVisible(false)]

// Le GUID suivant est pour l'ID de la typelib si ce projet est exposé à COM
[assembly: Guid("3cfa2f79-538a-49c3-be33-e09824f50d43")]

// Les informations de version pour un assemblage se composent des quatre valeurs suivantes :
//
//      Version principale
//      Version secondaire 
//      Numéro de build
//      Révision
//
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("5.4.20.35")]
[assembly: NeutralResourcesLanguageAttribute("")]
[assembly: ThemeInfo(
    ResourceDictionaryLocation.None, // where theme specific resource dictionaries are located
    // Where the generic resource dictionary is located
    // used if a resource is not found in the page, 
    // or application resource dictionaries.
    ResourceDictionaryLocation.SourceAssembly
)]
