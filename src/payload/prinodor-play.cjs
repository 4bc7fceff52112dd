// Stands in for the PrinoDor connector's play script, which is not in this repository.
