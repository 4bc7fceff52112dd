// Stands in for the PrinoDor connector itself, which is not in this repository.
