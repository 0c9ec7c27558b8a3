namespace ValnoRen.Data;

/// <summary>Navbat tartibi — eng eskilari yuqorida yoki eng yangilari yuqorida.</summary>
public enum KdsSortOrder { Oldest, Newest }
