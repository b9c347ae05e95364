namespace CitizenContact { }
