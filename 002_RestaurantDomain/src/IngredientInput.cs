namespace Restaurant.Domain;

/// <summary>A command-side create/edit request for one ingredient.</summary>
public record IngredientInput(
    long ExpectedRevision, string Name, string Unit, long CostMinorPerUnit,
    List<string>? Allergens = null);
