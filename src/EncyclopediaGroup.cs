/*
 * Named group of categories, as returned per tab source type.
 */
using System.Collections.Generic;

public class EncyclopediaGroup
{
    public string GroupName;
    public List<EncyclopediaCategory> Categories = new();
}
